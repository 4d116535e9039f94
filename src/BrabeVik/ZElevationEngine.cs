/*
 * Turns Rhino geometry into meshes, measures height, slope and aspect, and paints those values
 * onto meshes as vertex colors. A typical caller meshes or splits the input first
 * (ToMeshes/ToMergedMeshes or SplitGeom), optionally clips to a plane rectangle, then either
 * samples a projected point grid or colors each mesh by Z, slope or aspect through the Stop ramp
 * and Sample. Slope and area per face are computed once per mesh instance and kept in a weak
 * cache. Later statistics and coloring calls on the same instance read that cached data. The
 * blurred coloring paths write colors into the mesh they are given, while the flat paths build and
 * return a new mesh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace BrabeVik
{
    /// <summary>
    /// Shared engine for elevation, slope and aspect charts: mesh construction, rectangle clipping,
    /// grid sampling with ray projection, slope/aspect analysis and mesh coloring.
    ///
    /// Everything here is pure geometry + color — no file access, so it is reusable from any caller.
    /// </summary>
    public static class ZElevationEngine
    {
        // Number of neighbor-averaging passes used when blurring per-vertex values.
        private const int SmoothPasses = 3;

        // ---------------------------------------------------------------
        // Mesh construction / mass-plane splitting
        // ---------------------------------------------------------------

        public static List<Mesh> ToMeshes(IEnumerable<GeometryBase> geos, MeshingParameters mp)
        {
            // The items are materialized into a list so each parallel iteration can write to its
            // own slot in parts. This keeps the output in input order even though meshing runs
            // concurrently.
            var items = geos.ToList();
            var parts = new List<Mesh>[items.Count];
            Parallel.For(0, items.Count, i =>
            {
                // A geometry that throws while meshing contributes an empty list rather than
                // aborting the whole batch, so failures are silently dropped from the result.
                try { parts[i] = MeshesOf(items[i], mp); } catch { parts[i] = new List<Mesh>(); }
            });
            var meshes = new List<Mesh>();
            // The per-item lists are flattened in index order, so meshes from earlier inputs come
            // first.
            for (int i = 0; i < parts.Length; i++) if (parts[i] != null) meshes.AddRange(parts[i]);
            return meshes;
        }

        public static List<Mesh> ToMergedMeshes(IEnumerable<GeometryBase> geos, MeshingParameters mp)
        {
            var meshes = ToMeshes(geos, mp);
            // With zero or one mesh the list from ToMeshes is returned unchanged, so the caller
            // gets an empty list or the single mesh itself.
            if (meshes.Count <= 1) return meshes;
            var merged = new Mesh();
            // Append concatenates all meshes into one, giving the caller a single mesh to clip,
            // analyse or color.
            merged.Append(meshes);
            return new List<Mesh> { merged };
        }

        /// <summary>
        /// Converts one geometry into zero or more meshes. Types other than Mesh, Brep, Extrusion,
        /// Surface and SubD fall through the switch and yield an empty list.
        /// </summary>
        private static List<Mesh> MeshesOf(GeometryBase g, MeshingParameters mp)
        {
            var meshes = new List<Mesh>();
            void addBrep(Brep b)
            {
                // Extrusion.ToBrep and Surface.ToBrep can hand back null, so the shared helper
                // rejects it before meshing.
                if (b == null) return;
                var ms = Mesh.CreateFromBrep(b, mp);
                if (ms == null) return;
                // Null meshes and meshes without vertices are skipped, so every mesh added here
                // has at least one vertex.
                foreach (var m in ms) if (m != null && m.Vertices.Count > 0) meshes.Add(m);
            }
            switch (g)
            {
                // The input mesh is duplicated, so later clipping, normal computation or coloring
                // never touches the caller's mesh.
                case Mesh m: meshes.Add(m.DuplicateMesh()); break;
                case Brep b: addBrep(b); break;
                case Extrusion ex: addBrep(ex.ToBrep()); break;
                case Surface s: addBrep(s.ToBrep()); break;
                case SubD sd:
                    // SubD is converted with a fixed density of 2, independent of the meshing
                    // parameters.
                    var sm = Mesh.CreateFromSubD(sd, 2);
                    if (sm != null && sm.Vertices.Count > 0) meshes.Add(sm);
                    break;
            }
            return meshes;
        }

        /// <summary>Partitions geometry into Breps (Brep, Extrusion, Surface) and Meshes (Mesh,
        /// SubD→Mesh).</summary>
        public static void SplitGeom(IEnumerable<GeometryBase> geos,
                                     List<Brep> breps, List<Mesh> meshes)
        {
            // Results are appended to the caller's lists, which are not cleared first. Unlike
            // MeshesOf, input meshes are added by reference rather than duplicated.
            foreach (var g in geos)
            {
                switch (g)
                {
                    case Brep b: breps.Add(b); break;
                    case Extrusion ex:
                        var exb = ex.ToBrep(); if (exb != null) breps.Add(exb); break;
                    case Surface s:
                        var sb = s.ToBrep(); if (sb != null) breps.Add(sb); break;
                    case Mesh m: meshes.Add(m); break;
                    case SubD sd:
                        // A SubD mesh is only checked for null here, not for an empty vertex list.
                        var smsh = Mesh.CreateFromSubD(sd, 2);
                        if (smsh != null) meshes.Add(smsh);
                        break;
                }
            }
        }

        /// <summary>world‑Z range of the meshes' vertices. Returns false if empty/degenerate.</summary>
        public static bool ZRange(IEnumerable<Mesh> meshes, out double zmin, out double zmax)
        {
            // The extremes start inverted so that the first vertex sets both values.
            zmin = double.MaxValue; zmax = double.MinValue;
            foreach (var m in meshes)
                foreach (var v in m.Vertices)
                {
                    if (v.Z < zmin) zmin = v.Z;
                    if (v.Z > zmax) zmax = v.Z;
                }
            // Strict comparison makes both an empty input (zmax still MinValue) and a perfectly
            // level input return false. For example, vertices at Z 3, 3 and 3 give zmin = zmax =
            // 3, which yields false.
            return zmax > zmin;
        }

        /// <summary>
        /// Clips the mesh to the rectangle <paramref name="u"/> × <paramref name="v"/> of the plane
        /// by four successive half-plane cuts. Returns null when nothing remains.
        /// </summary>
        public static Mesh ClipToRectPlane(Mesh m, Plane plane, Interval u, Interval v)
        {
            // The clips run in a fixed order: u.Min keeps the positive side, u.Max the negative
            // side, then v.Min and v.Max. Each cut works on the previous result, so a null from
            // any stage ends the clip.
            var clipped = ClipToHalfPlane(m, plane, plane.XAxis, u.Min, keepPositiveSide: true);
            if (clipped == null) return null;
            clipped = ClipToHalfPlane(clipped, plane, plane.XAxis, u.Max, keepPositiveSide: false);
            if (clipped == null) return null;
            clipped = ClipToHalfPlane(clipped, plane, plane.YAxis, v.Min, keepPositiveSide: true);
            if (clipped == null) return null;
            clipped = ClipToHalfPlane(clipped, plane, plane.YAxis, v.Max, keepPositiveSide: false);
            return clipped;
        }

        /// <summary>
        /// One axis of the rectangle clip: split at the cut plane and keep the pieces whose bounding
        /// box center lies on the requested side. Returns null when nothing remains.
        /// </summary>
        private static Mesh ClipToHalfPlane(Mesh m, Plane basePlane, Vector3d axis,
                                            double offset, bool keepPositiveSide)
        {
            // The cut plane passes through the base origin shifted by offset along the axis, with
            // the axis as its normal. Because Plane axes are unit vectors, offset is a distance in
            // plane coordinates.
            var cut = new Plane(basePlane.Origin + axis * offset, axis);
            var pieces = m.Split(cut);
            // When Split yields no pieces the mesh lies wholly on one side, so the whole mesh is
            // classified once by its bounding box center.
            if (pieces == null || pieces.Length == 0)
            {
                // The plane doesn't reach the mesh; it's entirely on whichever side its bbox is.
                var bbA = m.GetBoundingBox(false);
                bool onPos = Vector3d.Multiply(bbA.Center - cut.Origin, axis) >= 0;
                return onPos == keepPositiveSide ? m : null;
            }
            var kept = new Mesh();
            foreach (var piece in pieces)
            {
                if (piece == null || piece.Faces.Count == 0) continue;
                var bb = piece.GetBoundingBox(false);
                // Pieces are classified by the signed distance of their bounding box center along
                // the axis. A center exactly on the cut (distance 0) counts as positive.
                bool onPositiveSide = Vector3d.Multiply(bb.Center - cut.Origin, axis) >= 0;
                if (onPositiveSide == keepPositiveSide)
                    kept.Append(piece); // concatenate only the half-space pieces we want to keep
            }
            // Compact drops vertices no longer used by any face after the appends.
            kept.Compact();
            return kept.Faces.Count > 0 ? kept : null;
        }

        // ---------------------------------------------------------------
        // Color ramp (pos‑sorted stops)
        // ---------------------------------------------------------------

        public struct Stop
        {
            /// <summary>
            /// Pos is the ramp parameter, compared against t after t is clamped to 0..1. Stops with
            /// Pos outside 0..1 still act as the end colors.
            /// </summary>
            public double Pos;
            public Color Col;
            public Stop(double pos, Color col) { Pos = pos; Col = col; }
        }

        /// <summary>
        /// Returns the ramp color at t by linear blending between the two stops that bracket it. An
        /// empty list gives gray.
        /// </summary>
        public static Color Sample(IReadOnlyList<Stop> stops, double t)
        {
            if (stops.Count == 0) return Color.Gray;
            bool sorted = true;
            for (int i = 1; i < stops.Count; i++)
                if (stops[i].Pos < stops[i - 1].Pos) { sorted = false; break; }
            // Unsorted stops are sorted into a copy on every call, so the caller's list is never
            // reordered.
            var s = sorted ? stops : stops.OrderBy(x => x.Pos).ToList();
            t = Math.Clamp(t, 0.0, 1.0);
            // Values below the first stop or above the last stop take that stop's color unchanged.
            if (t <= s[0].Pos) return s[0].Col;
            if (t >= s[s.Count - 1].Pos) return s[s.Count - 1].Col;
            for (int i = 0; i < s.Count - 1; i++)
                if (t >= s[i].Pos && t <= s[i + 1].Pos)
                {
                    // The 1e-9 floor prevents division by zero when two stops share a position.
                    // For example, with stops at 0 (black) and 1 (white), t = 0.25 gives 63.75 per
                    // channel, which rounds to (64, 64, 64).
                    double span = Math.Max(1e-9, s[i + 1].Pos - s[i].Pos);
                    return Lerp(s[i].Col, s[i + 1].Col, (t - s[i].Pos) / span);
                }
            return s[s.Count - 1].Col;
        }

        /// <summary>
        /// Blends each RGB channel separately. The three-argument FromArgb gives a fully opaque
        /// result, so any alpha on the stops is dropped.
        /// </summary>
        private static Color Lerp(Color a, Color b, double u) =>
            Color.FromArgb(
                (int)Math.Round(a.R + (b.R - a.R) * u),
                (int)Math.Round(a.G + (b.G - a.G) * u),
                (int)Math.Round(a.B + (b.B - a.B) * u));

        // ---------------------------------------------------------------
        // Grid sampling, batch projection & single projection
        // ---------------------------------------------------------------

        /// <summary>
        /// Sample a plane‑local grid over the union bounding box (in plane coordinates) of the
        /// Breps and Meshes; nodes are projected straight down onto the geometry with the batch
        /// RhinoCommon overloads, and per node the highest hit wins. <paramref name="inset"/> keeps
        /// nodes inside the sampled window's edges. Returns an empty list when there is no geometry.
        /// </summary>
        public static List<Point3d> SampleSurfacePoints(List<Brep> breps, List<Mesh> meshes,
                                                        Plane plane, int count,
                                                        double inset, double tol)
        {
            // Each box is measured in plane coordinates, so the union's X and Y extents become the
            // u and v window passed to the other overload.
            var bb = BoundingBox.Empty;
            foreach (var b in breps) bb.Union(b.GetBoundingBox(plane));
            foreach (var m in meshes) bb.Union(m.GetBoundingBox(plane));
            if (!bb.IsValid) return new List<Point3d>();
            var u = new Interval(bb.Min.X, bb.Max.X);
            var v = new Interval(bb.Min.Y, bb.Max.Y);
            return SampleSurfacePoints(breps, meshes, plane, u, v, count, inset, tol);
        }

        /// <summary>
        /// Sample a plane‑local grid of about <paramref name="count"/> nodes over an explicit
        /// window <paramref name="u"/> × <paramref name="v"/>, projected straight down onto the geometry.
        /// </summary>
        public static List<Point3d> SampleSurfacePoints(List<Brep> breps, List<Mesh> meshes,
                                                        Plane plane, Interval u, Interval v,
                                                        int count, double inset, double tol)
        {
            count = Math.Max(1, count);
            // Rays start above the geometry's world bounding box.
            var bb = BoundingBox.Empty;
            foreach (var b in breps) bb.Union(b.GetBoundingBox(true));
            foreach (var m in meshes) bb.Union(m.GetBoundingBox(true));
            if (!bb.IsValid) return new List<Point3d>();
            // The ray start sits above the highest geometry by the total height, with a minimum of
            // 1 unit. For example, a Z range of 10..30 puts every node at Z = 50.
            double topW = bb.Max.Z + Math.Max(1.0, bb.Max.Z - bb.Min.Z);

            // The inset shrinks the window on all sides. If the inset exceeds half the width, that
            // axis collapses to its midpoint and gets zero width.
            double uLo = u.Min + inset, uHi = u.Max - inset;
            double vLo = v.Min + inset, vHi = v.Max - inset;
            if (uHi < uLo) uLo = uHi = (u.Min + u.Max) / 2;
            if (vHi < vLo) vLo = vHi = (v.Min + v.Max) / 2;
            double wu = uHi - uLo, wv = vHi - vLo;
            // A zero v width falls back to aspect 1.
            double aspect = wv > 1e-9 ? wu / wv : 1.0;
            // Node counts per axis follow the window's aspect ratio. For example, count 100 over a
            // 200 × 50 window gives aspect 4, cu = round(√400) = 20 and cv = round(100 / 20) = 5,
            // which is 100 nodes. A zero u width gives aspect 0 and so cu = 1 and cv = count.
            int cu = Math.Max(1, (int)Math.Round(Math.Sqrt(count * aspect)));
            int cv = Math.Max(1, (int)Math.Round((double)count / cu));
            // Grids over 200,000 nodes return an empty list, the same result as having no
            // geometry.
            if ((long)cu * cv > 200_000L) return new List<Point3d>();

            var nodes = new List<Point3d>(cu * cv);
            for (int iu = 0; iu < cu; iu++)
            {
                // Nodes sit at cell centers (iu + 0.5), so none lies exactly on the inset window's
                // edge.
                double uu = uLo + (iu + 0.5) * wu / cu;
                for (int iv = 0; iv < cv; iv++)
                {
                    double vv = vLo + (iv + 0.5) * wv / cv;
                    var p = plane.PointAt(uu, vv);
                    // Only X and Y of the plane point are kept, and Z is replaced by topW. Rays
                    // therefore always run along world Z, even for a tilted plane.
                    nodes.Add(new Point3d(p.X, p.Y, topW));
                }
            }

            // The returned list can be shorter than the grid, because nodes whose rays miss
            // everything have no entry.
            return ProjectBatch(breps, meshes, nodes.ToArray(), tol);
        }

        /// <summary>
        /// Batch project nodes downward onto Breps and Meshes; hits are grouped by the returned node
        /// index, keeping the highest hit per node.
        /// </summary>
        private static List<Point3d> ProjectBatch(List<Brep> breps, List<Mesh> meshes,
                                                  Point3d[] nodes, double tol)
        {
            // Keyed by node index, so hits from Breps and from Meshes compete for the same node.
            var best = new Dictionary<int, Point3d>();
            void keepHits(Point3d[] pts, int[] idx)
            {
                if (pts == null || idx == null) return;
                for (int k = 0; k < pts.Length; k++)
                {
                    int ni = idx[k];
                    // Only the highest hit in world Z survives for each node, so an overhang or
                    // roof hides the ground beneath it.
                    if (!best.TryGetValue(ni, out var prev) || pts[k].Z > prev.Z)
                        best[ni] = pts[k];
                }
            }
            var dir = -Vector3d.ZAxis;
            if (breps.Count > 0)
            {
                // The Ex overloads report, for each projected point, which input node it came
                // from. keepHits relies on that to group the hits.
                keepHits(Intersection.ProjectPointsToBrepsEx(breps, nodes, dir, tol,
                    out var bidx), bidx);
            }
            if (meshes.Count > 0)
            {
                keepHits(Intersection.ProjectPointsToMeshesEx(meshes, nodes, dir, tol,
                    out var midx), midx);
            }
            // There is one point per node that was hit. Nodes with no hit do not appear.
            return best.Values.ToList();
        }

        /// <summary>Single downward ray projection across Breps and Meshes from (x, y, zTop).</summary>
        public static bool ProjectDown(List<Brep> breps, List<Mesh> meshes,
                                       double x, double y, double zTop, double tol,
                                       out Point3d hit)
        {
            // Equivalent to ProjectAlong from (x, y, zTop) straight down the world Z axis.
            return ProjectAlong(breps, meshes, new Point3d(x, y, zTop), -Vector3d.ZAxis, tol, out hit);
        }

        /// <summary>Generic single ray along an arbitrary <paramref name="dir"/>; returns the hit closest along the ray from <paramref name="start"/>.</summary>
        public static bool ProjectAlong(List<Brep> breps, List<Mesh> meshes,
                                       Point3d start, Vector3d dir, double tol, out Point3d hit)
        {
            double bestT = double.MaxValue;
            bool found = false;
            // hit stays at the default point whenever the method returns false.
            hit = default;
            var pts = new[] { start };

            if (breps.Count > 0)
            {
                var res = Intersection.ProjectPointsToBreps(breps, pts, dir, tol);
                if (res != null)
                    foreach (var p in res)
                    {
                        // tt is the dot product of the offset with dir: the distance along the
                        // ray, scaled by dir's length. Negative values are hits behind the start,
                        // and they are ignored.
                        double tt = (p - start) * dir;
                        // The smallest non-negative tt across Breps and then Meshes wins, giving
                        // the first surface the ray reaches.
                        if (tt >= 0 && tt < bestT) { bestT = tt; hit = p; found = true; }
                    }
            }
            if (meshes.Count > 0)
            {
                var res = Intersection.ProjectPointsToMeshes(meshes, pts, dir, tol);
                if (res != null)
                    foreach (var p in res)
                    {
                        double tt = (p - start) * dir;
                        if (tt >= 0 && tt < bestT) { bestT = tt; hit = p; found = true; }
                    }
            }
            return found;
        }

        // ===============================================================
        // Slope / Aspect analysis.
        //  • per-face slope in radians from the face normal
        //  • vertical extremes, slope stats, ramp coloring, aspect colors
        // ===============================================================

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Mesh, SlopeData> SlopeCache =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Mesh, SlopeData>();

        /// <summary>
        /// Eight colors at 45° steps, clockwise from north. Index k covers the compass direction k
        /// × 45°.
        /// </summary>
        private static readonly Color[] AspectRing =
        {
            Color.FromArgb( 60,  90, 220), // 0 N
            Color.FromArgb( 50, 190, 210), // 45 NE
            Color.FromArgb( 70, 175,  80), // 90 E
            Color.FromArgb(230, 210,  50), // 135 SE
            Color.FromArgb(240, 130,  40), // 180 S
            Color.FromArgb(215,  50,  50), // 225 SW
            Color.FromArgb(190,  60, 170), // 270 W
            Color.FromArgb(120,  70, 200), // 315 NW
        };

        /// <summary>Neutral gray for flat faces, whose aspect is undefined.</summary>
        public static readonly Color AspectFlatColor = Color.FromArgb(170, 170, 170);

        /// <summary>
        /// Slopes and Areas are indexed by face index of the mesh they were computed from, so they
        /// line up only with meshes that have the same faces in the same order.
        /// </summary>
        private sealed class SlopeData
        {
            public double[] Slopes = Array.Empty<double>();
            public double[] Areas = Array.Empty<double>();
        }

        // ---------------------------------------------------------------
        // Per‑face slope and area
        // ---------------------------------------------------------------

        /// <summary>Area per face (cross‑product; a quad counts as two triangles).</summary>
        private static double[] FaceAreas(Mesh m)
        {
            int fc = m.Faces.Count;
            var areas = new double[fc];
            // The area uses the vertex positions as stored in the mesh, taken as single-precision
            // points.
            Rhino.Geometry.Point3f[] v = m.Vertices.ToPoint3fArray();
            // ToIntArray(false) yields four indices per face, and a triangle repeats its third
            // index as the fourth. The i*4 stride relies on this.
            int[] faces = m.Faces.ToIntArray(false);
            for (int i = 0; i < fc; i++)
            {
                var a = v[faces[i * 4]]; var b = v[faces[i * 4 + 1]]; var c = v[faces[i * 4 + 2]];
                // Half the length of the cross product is the triangle area. A quad is split along
                // the a–c diagonal into triangles abc and acd; for a unit square that gives 0.5 +
                // 0.5 = 1.
                double d1 = Vector3d.CrossProduct(new Vector3d(b - a), new Vector3d(c - a)).Length * 0.5;
                if (faces[i * 4 + 2] != faces[i * 4 + 3])
                {
                    var d2pt = v[faces[i * 4 + 3]];
                    double d2 = Vector3d.CrossProduct(new Vector3d(c - a), new Vector3d(d2pt - a)).Length * 0.5;
                    areas[i] = d1 + d2;
                }
                else areas[i] = d1;
            }
            return areas;
        }

        /// <summary>Per-face slope angle from the face normal (0 = horizontal, either orientation).</summary>
        public static double[] FaceSlopeRadians(Mesh m)
        {
            // Computes and stores face normals on the given mesh, changing it.
            m.FaceNormals.ComputeFaceNormals();
            int fc = m.Faces.Count;
            var slopes = new double[fc];
            Rhino.Geometry.Collections.MeshFaceNormalList normals = m.FaceNormals;
            for (int i = 0; i < fc; i++)
            {
                Vector3f n = normals[i];
                // Faces with an invalid or zero normal, such as degenerate faces, get a slope of 0
                // and so count as flat.
                if (!n.IsValid || n.IsZero) { slopes[i] = 0.0; continue; }
                // Taking |n.Z| makes downward-facing faces read the same as upward ones. For
                // example, normal (0, 1, 1) gives cos = 1/√2 and a slope of about 0.785 rad (45°).
                double cos = Math.Abs(n.Z) / n.Length;
                cos = Math.Clamp(cos, -1.0, 1.0);
                slopes[i] = Math.Acos(cos);
            }
            return slopes;
        }

        private static SlopeData SlopeDataOf(Mesh m)
        {
            // Results are cached per mesh instance in a ConditionalWeakTable, so the entry lives
            // only as long as the mesh. Repeated statistics and coloring calls on the same mesh
            // reuse it without recomputing.
            if (SlopeCache.TryGetValue(m, out var cached)) return cached;
            var data = new SlopeData { Slopes = FaceSlopeRadians(m), Areas = FaceAreas(m) };
            SlopeCache.Add(m, data);
            return data;
        }

        /// <summary>
        /// The angle is clamped to 0 and to just under π/2 so the tangent stays finite, and the
        /// percentage is capped at 1,000,000. For example, 0.785 rad (45°) gives about 100%.
        /// </summary>
        public static double SlopeRadiansToPercent(double rad) =>
            Math.Min(Math.Tan(Math.Clamp(rad, 0.0, 1.5697)) * 100.0, 1_000_000.0);

        /// <summary>
        /// Finds the surface normal at a point lying on the geometry and derives slope and aspect
        /// from it. Breps are checked before meshes, and the first normal found is used.
        /// </summary>
        public static bool SlopeAndAspectAtPoint(List<Brep> breps, List<Mesh> meshes, Point3d pt, Vector3d north,
                                                 out double slopeRad, out double aspectDeg)
        {
            slopeRad = 0.0;
            aspectDeg = double.NaN;
            Vector3d n = Vector3d.Unset;
            foreach (var b in breps)
            {
                // A Brep counts only when its closest point lies within 0.001 model units of pt
                // and it gives a usable normal.
                if (b.ClosestPoint(pt, out var cp, out _, out _, out _, 0.0, out var nrm) && cp.DistanceTo(pt) < 0.001 && nrm.IsValid && !nrm.IsZero)
                {
                    n = nrm;
                    break;
                }
            }

            if (!n.IsValid)
            {
                foreach (var m in meshes)
                {
                    // Use the mesh normal at the closest mesh point, but only when the point
                    // actually lies on this mesh (within 1 mm).
                    var mp = m.ClosestMeshPoint(pt, 0.0);
                    if (mp is null || mp.Point.DistanceTo(pt) > 0.001) continue;
                    // If this mesh gives an invalid or zero normal, the loop moves on to the next
                    // mesh.
                    n = m.NormalAt(mp);
                    if (n.IsValid && !n.IsZero) break;
                }
            }

            // When no surface lies at the point, the result is false, with slopeRad 0 and
            // aspectDeg NaN.
            if (!n.IsValid || n.IsZero) return false;

            double cos = Math.Abs(n.Z) / n.Length;
            slopeRad = Math.Acos(Math.Clamp(cos, -1.0, 1.0));

            var g = new Vector3d(n.X, n.Y, 0.0);
            // The horizontal part of the normal is flipped for downward normals, so g always
            // points the way an upward-facing version of the face looks, which is the downhill
            // direction.
            if (n.Z < 0) g = -g;
            // A horizontal face returns true with its slope but leaves aspectDeg as NaN.
            if (g.IsZero) return true; // flat → aspect undefined

            g.Unitize();
            var nh = new Vector2d(north.X, north.Y);
            nh.Unitize();
            // ne is north rotated 90° clockwise, which is east. With north (0, 1) this is (1, 0),
            // the world +X axis.
            var ne = new Vector2d(nh.Y, -nh.X);

            double a = g.X * nh.X + g.Y * nh.Y;
            double east = g.X * ne.X + g.Y * ne.Y;
            // Atan2(east, north) measures the angle clockwise from north. For example, normal (1,
            // 0, 1) with north +Y gives a = 0 and east = 1, so 90°, which is east.
            double deg = RhinoMath.ToDegrees(Math.Atan2(east, a));
            // Adding 360 before the modulo maps negative angles into 0..360.
            aspectDeg = (deg + 360.0) % 360.0;
            return true;
        }

        /// <summary>
        /// Fractions of mesh area falling into each slope band.
        /// <paramref name="edgesRad"/> are the interior band edges (edgesRad.Length = bands - 1);
        /// returns one value per band, as fractions 0..1 of the total area.
        /// </summary>
        public static double[] SlopeBandFractions(List<Mesh> meshes, double[] edgesRad)
        {
            var bands = new double[edgesRad.Length + 1];
            double total = 0;
            foreach (var m in meshes)
            {
                var sd = SlopeDataOf(m);
                // Relies on the cached arrays matching the mesh's current face count.
                for (int i = 0; i < m.Faces.Count; i++)
                {
                    double a = sd.Areas[i];
                    // Faces with near-zero area are left out of both the bands and the total.
                    if (a <= 1e-12) continue;
                    int bi = 0;
                    while (bi < edgesRad.Length && sd.Slopes[i] > edgesRad[bi]) bi++;
                    bands[bi] += a;
                    total += a;
                }
            }

            // If no area was counted, the bands stay all zero instead of dividing by zero.
            if (total > 1e-12)
                for (int i = 0; i < bands.Length; i++) bands[i] /= total;
            return bands;
        }

        /// <summary>Lowest and highest vertex (world Z) of the mesh.</summary>
        public static bool FindExtremes(Mesh m, out Point3d low, out Point3d high)
        {
            low = high = Point3d.Unset;
            int vc = m.Vertices.Count;
            if (vc == 0) return false;
            var verts = m.Vertices;
            int lo = 0, hi = 0;
            // Strict comparisons keep the first vertex found when several share the extreme Z.
            for (int i = 1; i < vc; i++)
            {
                if (verts[i].Z < verts[lo].Z) lo = i;
                if (verts[i].Z > verts[hi].Z) hi = i;
            }

            // Both points are Point3d.Unset when the method returns false.
            low = new Point3d(verts[lo]);
            high = new Point3d(verts[hi]);
            return true;
        }

        // ---------------------------------------------------------------
        // Color helpers
        // ---------------------------------------------------------------

        public static Color AspectColor(double deg)
        {
            // Any angle, including a negative one, is wrapped into 0..360 and divided into 45°
            // sectors. For example, 100° gives x ≈ 2.22, so i = 2 (E) and j = 3 (SE), and the
            // color lies 22% of the way from E toward SE.
            double x = (deg % 360.0 + 360.0) % 360.0 / 45.0;
            int i = (int)Math.Floor(x) % 8;
            // j wraps to 0 after 7, so angles just below 360° blend NW back into N.
            int j = (i + 1) % 8;
            double u = x - Math.Floor(x);
            var a = AspectRing[i];
            var b = AspectRing[j];
            return Color.FromArgb(
                (int)Math.Round(a.R + (b.R - a.R) * u),
                (int)Math.Round(a.G + (b.G - a.G) * u),
                (int)Math.Round(a.B + (b.B - a.B) * u));
        }

        public static List<Stop> AspectStops()
        {
            var list = new List<Stop>();
            // Nine stops with the last one repeating the north color. Sampling this ramp at t =
            // degrees / 360 gives the same color as AspectColor, including the wrap back to north.
            for (int k = 0; k <= 8; k++) list.Add(new Stop(k / 8.0, AspectRing[k % 8]));
            return list;
        }

        // ---------------------------------------------------------------
        // Coloring
        // ---------------------------------------------------------------

        /// <summary>
        /// Aspect coloring: every face steeper than <paramref name="flatRad"/> is colored by its
        /// compass direction relative to <paramref name="north"/>, flatter faces get the neutral color.
        /// Emits one uniformly colored face per input face on unshared vertices. Also returns the
        /// area share of each of the 8 compass sectors and of flat faces. Slopes and areas come
        /// from <paramref name="source"/> when given.
        /// </summary>
        public static Mesh ColorByAspect(Mesh m, Vector3d north, double flatRad, Mesh source,
                                         out double[] sectorShare, out double flatShare)
        {
            // Slope + area come from the source mesh when one is given.
            var sd = SlopeDataOf(source ?? m);
            // Face normals always come from m, while slopes and areas may come from source. The
            // source must therefore have the same faces in the same order as m, since both are
            // read with the same index i.
            m.FaceNormals.ComputeFaceNormals();
            var fn = m.FaceNormals;

            var nh = new Vector2d(north.X, north.Y);
            // A zero-length north falls back to world +Y.
            if (nh.Length < 1e-9) nh = new Vector2d(0, 1);

            nh.Unitize();

            var ne = new Vector2d(nh.Y, -nh.X);
            int fc = m.Faces.Count;
            var faces = m.Faces.ToIntArray(false);
            var pts = m.Vertices.ToPoint3fArray();
            var newVerts = new List<Rhino.Geometry.Point3f>(fc * 4);
            var newCols = new List<Color>(fc * 4);
            var newFaces = new List<Rhino.Geometry.MeshFace>(fc);

            // area in compass sectors and flat faces
            var sectorArea = new double[8];
            double flatArea = 0, totalArea = 0;
            for (int i = 0; i < fc; i++)
            {
                double area = sd.Areas[i];
                Color c = AspectFlatColor;
                Vector3f nl = fn[i];
                if (sd.Slopes[i] > flatRad && nl.IsValid && !nl.IsZero)
                {
                    // Downward normals are flipped, as in SlopeAndAspectAtPoint, so aspect points
                    // downhill whichever way the face is wound.
                    double x = nl.Z < 0 ? -nl.X : nl.X;
                    double y = nl.Z < 0 ? -nl.Y : nl.Y;
                    double vv = x * nh.X + y * nh.Y;
                    double u = x * ne.X + y * ne.Y;
                    double deg = (RhinoMath.ToDegrees(Math.Atan2(u, vv)) + 360.0) % 360.0;
                    c = AspectColor(deg);
                    // Sectors are centered on the compass directions by rounding. For example,
                    // 350° gives 7.78, which rounds to 8 and wraps to 0 (N). Math.Round rounds
                    // halves to even, so 22.5° goes to N and 67.5° goes to E.
                    if (area > 1e-12) sectorArea[(int)Math.Round(deg / 45.0) % 8] += area;
                }
                else if (area > 1e-12) flatArea += area;
                // The total includes both flat and sloped faces, so the eight sector shares plus
                // flatShare add up to 1 when any area was counted.
                if (area > 1e-12) totalArea += area;

                // One uniformly colored polygon per face: a quad keeps its 4 vertices, a triangle its 3.
                int i0 = faces[i * 4], i1 = faces[i * 4 + 1], i2 = faces[i * 4 + 2], i3 = faces[i * 4 + 3];
                bool hasQuad = i2 != i3;
                // Every face gets its own copies of its vertices, so colors never blend across
                // face edges.
                int b = newVerts.Count;
                newVerts.Add(pts[i0]); newVerts.Add(pts[i1]); newVerts.Add(pts[i2]);
                newCols.Add(c); newCols.Add(c); newCols.Add(c);
                if (hasQuad) { newVerts.Add(pts[i3]); newCols.Add(c); }
                newFaces.Add(hasQuad ? new Rhino.Geometry.MeshFace(b, b + 1, b + 2, b + 3)
                                     : new Rhino.Geometry.MeshFace(b, b + 1, b + 2));
            }

            sectorShare = new double[8];
            // Without usable area, every share stays 0.
            if (totalArea > 1e-12)
                for (int i = 0; i < 8; i++) sectorShare[i] = sectorArea[i] / totalArea;
            flatShare = totalArea > 1e-12 ? flatArea / totalArea : 0.0;

            var dm = new Mesh();
            dm.Vertices.AddVertices(newVerts);
            dm.Faces.AddFaces(newFaces);
            dm.VertexColors.SetColors(newCols.ToArray());
            // Vertex normals are computed for the new mesh, whose unshared vertices give faceted
            // shading.
            dm.Normals.ComputeNormals();
            return dm;
        }

        // ---------------------------------------------------------------
        // Slope statistics
        // ---------------------------------------------------------------

        /// <summary>Area‑weighted percentile of face slopes (robust maximum, e.g. areaFraction=0.97).</summary>
        public static double SlopeRobustMax(List<Mesh> meshes, double areaFraction)
        {
            // Faces with near-zero area are skipped, so they cannot affect the percentile.
            var entries = new List<(double slope, double area)>();
            double totalArea = 0;
            foreach (var m in meshes)
            {
                var sd = SlopeDataOf(m);
                for (int i = 0; i < m.Faces.Count; i++)
                {
                    double a = sd.Areas[i];
                    if (a <= 1e-12) continue;
                    entries.Add((sd.Slopes[i], a));
                    totalArea += a;
                }
            }
            if (entries.Count == 0) return 0;

            // Sorting by slope and accumulating area gives an area-weighted percentile. For
            // example, slopes 0.1, 0.2 and 0.9 with areas 50, 45 and 5, at fraction 0.9, reach the
            // target of 90 at 0.2, so the small steep patch is ignored.
            entries.Sort((x, y) => x.slope.CompareTo(y.slope));
            double target = totalArea * areaFraction;
            double acc = 0;
            foreach (var e in entries)
            {
                acc += e.area;
                if (acc >= target) return e.slope;
            }
            // Reached only when the fraction exceeds 1 or rounding keeps acc under the target. It
            // falls back to the steepest slope.
            return entries[entries.Count - 1].slope;
        }

        /// <summary>Min/max/area-weighted mean slope (radians) and the share of area over a limit.</summary>
        public static void SlopeStats(List<Mesh> meshes, double? limitRadians,
                                      out double minRad, out double maxRad,
                                      out double avgRad, out double overLimitAreaFraction)
        {
            // Starting maxRad at 0 is sound because slopes are never negative.
            minRad = double.MaxValue; maxRad = 0;
            double totalArea = 0, sumA = 0, overA = 0;
            foreach (var m in meshes)
            {
                var sd = SlopeDataOf(m);
                var S = sd.Slopes;
                var A = sd.Areas;
                for (int i = 0; i < m.Faces.Count; i++)
                {
                    double a = A[i];
                    if (a <= 1e-12) continue;
                    double s = S[i];
                    if (s < minRad) minRad = s;
                    if (s > maxRad) maxRad = s;
                    totalArea += a; sumA += s * a;
                    // Only strictly steeper faces count as over the limit. Without a limit the
                    // fraction stays 0.
                    if (limitRadians.HasValue && s > limitRadians.Value) overA += a;
                }

            }

            // Empty or zero-area input reports all four results as 0 instead of leaving minRad at
            // MaxValue.
            if (totalArea <= 1e-12) { minRad = 0; maxRad = 0; avgRad = 0; overLimitAreaFraction = 0; return; }
            avgRad = sumA / totalArea;
            overLimitAreaFraction = limitRadians.HasValue ? overA / totalArea : 0;
        }

        // ---------------------------------------------------------------
        // Vertex-smoothed coloring
        // ---------------------------------------------------------------

        // Repeatedly averages each topology vertex's value with its connected neighbors.
        private static double[] SmoothVertexValues(Mesh m, double[] values, int passes)
        {
            if (passes <= 0) return values;

            // Topology vertices merge coincident mesh vertices, so smoothing crosses face seams
            // where the mesh has duplicated vertices.
            var tev = m.TopologyVertices;
            int tvc = tev.Count;
            var val = new double[tvc];
            var seen = new bool[tvc];
            for (int i = 0; i < values.Length; i++)
            {
                int ti = tev.TopologyVertexIndex(i);
                // When several mesh vertices share one topology vertex, the first one's value is
                // used.
                if (!seen[ti]) { val[ti] = values[i]; seen[ti] = true; }
            }

            for (int p = 0; p < passes; p++)
            {
                // Each pass reads only the previous pass's values and writes a fresh array, so the
                // processing order of vertices does not matter.
                var next = new double[tvc];
                for (int ti = 0; ti < tvc; ti++)
                {
                    int[] nb = tev.ConnectedTopologyVertices(ti);
                    if (nb == null || nb.Length == 0) { next[ti] = val[ti]; continue; }
                    double sum = val[ti];
                    foreach (int j in nb) sum += val[j];
                    // The new value is the mean of the vertex and its neighbors. For example, 0
                    // with neighbors 3 and 6 becomes (0 + 3 + 6) / 3 = 3.
                    next[ti] = sum / (nb.Length + 1);
                }
                val = next;
            }
            var outVals = new double[values.Length];
            // Values are mapped back to mesh vertex order, so all coincident vertices end up with
            // the same smoothed value.
            for (int i = 0; i < values.Length; i++) outVals[i] = val[tev.TopologyVertexIndex(i)];
            return outVals;
        }

        /// <summary>Slope coloring from per-vertex slopes (averages of the incident faces). When
        /// <paramref name="limitRadians"/> is set, values over the limit get <paramref name="overLimitColor"/>.
        /// With <paramref name="blur"/> the vertex values are smoothed and painted on the mesh itself;
        /// otherwise each face gets one color on unshared vertices.</summary>
        public static Mesh ColorBySlope(Mesh m, IReadOnlyList<Stop> stops,
                                        double minRad, double maxRad,
                                        double? limitRadians, Color overLimitColor, bool blur = true,
                                        Mesh slopeSource = null)
        {
            // Slopes come from the source mesh when one is given.
            var faceSlopes = (slopeSource != null) ? SlopeDataOf(slopeSource).Slopes : FaceSlopeRadians(m);
            // Without a slopeSource the slopes are computed fresh from m and are not cached. A
            // slopeSource must have the same faces in the same order as m.
            int vc = m.Vertices.Count;
            int fc = m.Faces.Count;
            int[] faces = m.Faces.ToIntArray(false);

            // Vertex slopes are the averages of the incident faces' slopes.
            var fvalSum = new double[vc];
            var fvalCount = new int[vc];
            for (int i = 0; i < fc; i++)
            {
                int i0 = faces[i * 4], i1 = faces[i * 4 + 1], i2 = faces[i * 4 + 2], i3 = faces[i * 4 + 3];
                double slope = faceSlopes[i];
                fvalSum[i0] += slope; fvalCount[i0]++;
                fvalSum[i1] += slope; fvalCount[i1]++;
                fvalSum[i2] += slope; fvalCount[i2]++;
                // A triangle's repeated fourth index is skipped so its last vertex is not counted
                // twice.
                if (i2 != i3) { fvalSum[i3] += slope; fvalCount[i3]++; }
            }
            var vertexSlope = new double[vc];
            for (int i = 0; i < vc; i++)
                vertexSlope[i] = fvalCount[i] > 0 ? fvalSum[i] / fvalCount[i] : 0.0;
            if (blur)
                vertexSlope = SmoothVertexValues(m, vertexSlope, SmoothPasses);

            // The span is floored at 1e-9 so that equal minRad and maxRad do not divide by zero.
            // Sample clamps slopes outside the range to the end colors.
            double span = Math.Max(1e-9, maxRad - minRad);

            // Over-limit slopes bypass the ramp entirely and get the single overLimitColor.
            Color ColorFor(double slope) =>
                (limitRadians.HasValue && slope > limitRadians.Value)
                    ? overLimitColor
                    : Sample(stops, (slope - minRad) / span);

            if (blur)
            {
                var blurCols = new Color[vc];
                for (int i = 0; i < vc; i++)
                    blurCols[i] = ColorFor(vertexSlope[i]);
                // In the blur path the colors are written into m, and the same instance is
                // returned.
                m.VertexColors.Clear();
                m.VertexColors.SetColors(blurCols);
                return m;
            }

            // Flat: vertices un-shared per face (quads stay quads, triangles stay triangles),
            // each face painted with the mean of its vertex slopes.
            var pts = m.Vertices.ToPoint3fArray();
            var newVerts = new List<Rhino.Geometry.Point3f>(fc * 4);
            var newCols = new List<Color>(fc * 4);
            var newFaces = new List<Rhino.Geometry.MeshFace>(fc);
            for (int i = 0; i < fc; i++)
            {
                int i0 = faces[i * 4], i1 = faces[i * 4 + 1], i2 = faces[i * 4 + 2], i3 = faces[i * 4 + 3];
                bool quad = i2 != i3;
                // The face color uses the mean of its vertex slopes, not the face's own slope. For
                // example, vertex slopes 0.2, 0.3 and 0.4 average to 0.3, which is t = 0.5 when
                // minRad is 0 and maxRad is 0.6.
                Color c = ColorFor(quad
                    ? (vertexSlope[i0] + vertexSlope[i1] + vertexSlope[i2] + vertexSlope[i3]) / 4.0
                    : (vertexSlope[i0] + vertexSlope[i1] + vertexSlope[i2]) / 3.0);
                int b = newVerts.Count;
                newVerts.Add(pts[i0]); newVerts.Add(pts[i1]); newVerts.Add(pts[i2]);
                newCols.Add(c); newCols.Add(c); newCols.Add(c);
                if (quad) { newVerts.Add(pts[i3]); newCols.Add(c); newFaces.Add(new Rhino.Geometry.MeshFace(b, b + 1, b + 2, b + 3)); }
                else newFaces.Add(new Rhino.Geometry.MeshFace(b, b + 1, b + 2));
            }
            var dm = new Mesh();
            dm.Vertices.AddVertices(newVerts);
            dm.Faces.AddFaces(newFaces);
            dm.VertexColors.SetColors(newCols.ToArray());
            dm.Normals.ComputeNormals();
            return dm;
        }

        /// <summary>
        /// Colors by world Z scaled between zmin and zmax. With blur each vertex is colored by its
        /// own Z on m itself; otherwise each face gets the color of its mean Z on a new mesh.
        /// </summary>
        public static Mesh ColorByZ(Mesh m, IReadOnlyList<Stop> stops, double zmin, double zmax, bool blur = true)
        {
            double span = Math.Max(1e-9, zmax - zmin);
            Color ColorFor(double z) => Sample(stops, (z - zmin) / span);

            if (blur)
            {
                int vc = m.Vertices.Count;
                var zs = new double[vc];
                var pts = m.Vertices.ToPoint3dArray();
                for (int i = 0; i < vc; i++) zs[i] = pts[i].Z;
                var cols = new Color[vc];
                // Each iteration writes only its own slot in cols, so the colors can be computed
                // in parallel.
                Parallel.For(0, vc, i => cols[i] = ColorFor(zs[i]));
                m.VertexColors.Clear();
                m.VertexColors.SetColors(cols);
                return m;
            }

            var pts3f = m.Vertices.ToPoint3fArray();
            int[] faces = m.Faces.ToIntArray(false);
            int fc = m.Faces.Count;
            var newVerts = new List<Rhino.Geometry.Point3f>(fc * 4);
            var newCols = new List<Color>(fc * 4);
            var newFaces = new List<Rhino.Geometry.MeshFace>(fc);
            for (int i = 0; i < fc; i++)
            {
                int i0 = faces[i * 4], i1 = faces[i * 4 + 1], i2 = faces[i * 4 + 2], i3 = faces[i * 4 + 3];
                bool quad = i2 != i3;
                // For example, with zmin 0 and zmax 10, a quad with corner Z values 2, 4, 4 and 6
                // has a mean of 4, which samples the ramp at t = 0.4.
                double mean = quad ? (pts3f[i0].Z + pts3f[i1].Z + pts3f[i2].Z + pts3f[i3].Z) / 4.0
                                   : (pts3f[i0].Z + pts3f[i1].Z + pts3f[i2].Z) / 3.0;
                Color c = ColorFor(mean);
                int b = newVerts.Count;
                newVerts.Add(pts3f[i0]); newVerts.Add(pts3f[i1]); newVerts.Add(pts3f[i2]);
                newCols.Add(c); newCols.Add(c); newCols.Add(c);
                if (quad)
                {
                    newVerts.Add(pts3f[i3]); newCols.Add(c);
                    newFaces.Add(new Rhino.Geometry.MeshFace(b, b + 1, b + 2, b + 3));
                }
                else newFaces.Add(new Rhino.Geometry.MeshFace(b, b + 1, b + 2));
            }
            // The new mesh has unshared vertices per face, and m is left unchanged in this path.
            var dm = new Mesh();
            dm.Vertices.AddVertices(newVerts);
            dm.Faces.AddFaces(newFaces);
            dm.VertexColors.SetColors(newCols.ToArray());
            dm.Normals.ComputeNormals();
            return dm;
        }
    }
}
