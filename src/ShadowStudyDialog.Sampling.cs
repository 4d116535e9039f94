/*
 * Builds a grid of sample points inside each target's boundary curve, collects meshes of the other
 * visible document objects as occluders, and casts rays from each sample toward the sun to measure
 * shading. BuildGridMesh supplies the plane and a quad mesh whose vertices are the samples.
 * BuildBoundarySamples stores that mesh and the occluder list on the target, so the three shading
 * routines reuse one set of samples. These routines give the shaded percentage for one sun
 * direction, the percentage shaded at any listed day and hour, and a weighted per-sample sum over
 * time steps. The date helpers choose export dates and format labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Eto.Drawing;
using Eto.Forms;
using ClosedXML.Excel;
using BitMiracle.LibTiff.Classic;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrabeVik
{
    /// <summary>
    /// Shadow study. Samples each target's own grid surface and reports the
    /// percentage of those samples occluded by geometry for the chosen capture date.
    /// </summary>
    public partial class ShadowStudyDialog : Form
    {
        /// <summary>
        /// Returns cell counts, not vertex counts. With width 10, height 5 and density 2, total is
        /// 100 and aspect 2, so latW = round(√200) = 14 and latH = round(100/14) = 7.
        /// </summary>
        static (int w, int h) ComputeGridDims(
            double width, double height, double pointsPerUnitArea)
        {
            const int MaxTotal    = 250_000;

            int    total = Math.Max(1, (int)Math.Round(width * height * pointsPerUnitArea));
            double aspect = width / height;
            int latW = Math.Max(1, (int)Math.Round(Math.Sqrt(total * aspect)));
            int latH = Math.Max(1, (int)Math.Round((double)total / latW));

            // Above the cap, both sides shrink by the same factor and are then truncated. For
            // example, 1000×1000 gives s = 0.5, which yields 500×500, exactly 250 000 cells.
            if ((long)latW * latH > MaxTotal) {
                double s = Math.Sqrt((double)MaxTotal / ((long)latW * latH));
                latW = Math.Max(1, (int)(latW * s));
                latH = Math.Max(1, (int)(latH * s));
            }

            return (latW, latH);
        }

        (Plane plane, Mesh mesh)? BuildGridMesh(ShadowTarget target)
        {
            var curve = target.BoundaryCurve;
            Plane plane;
            // A manual plane is used only when the flag is set and a plane is present; otherwise
            // the curve must be planar, or no grid is built.
            if (target.UseManualPlane && target.ManualPlane.HasValue)
                plane = target.ManualPlane.Value;
            else if (!curve.TryGetPlane(out plane))
                return null;

            // The X and Y intervals of localBox are in plane coordinates, so they can be fed
            // straight into plane.PointAt.
            var surfaceBounds = curve.GetBoundingBox(plane, out var localBox);
            if (!surfaceBounds.IsValid)
                return null;

            var X = localBox.X;
            var Y = localBox.Y;
            // A zero-length extent would make the aspect ratio in ComputeGridDims divide by zero
            // or collapse the grid.
            if (X.Length <= 1e-9 || Y.Length <= 1e-9)
                return null;

            var density = GridDensityToPointsPerUnitArea(target.GridDensity);
            var (latW, latH) = ComputeGridDims(X.Length, Y.Length, density);

            // The lattice has one more node than cells along each axis. A value of -1 marks a node
            // that gets no vertex.
            var gridIds = new int[latW + 1, latH + 1];
            var mesh = new Mesh();

            for (int i = 0; i <= latW; i++) {
                // ParameterAt maps the fraction 0..1 onto the interval, so i = 0 and i = latW land
                // on the two edges of the box.
                double u = X.ParameterAt((double)i / latW);
                for (int j = 0; j <= latH; j++) {
                    double v = Y.ParameterAt((double)j / latH);
                    var p = plane.PointAt(u, v);
                    // Only strictly inside points become samples; points coincident with the curve
                    // are dropped along with outside ones.
                    gridIds[i, j] = curve.Contains(p, plane, _doc.ModelAbsoluteTolerance)
                        == PointContainment.Inside
                        ? mesh.Vertices.Add(p)
                        : -1;
                }
            }
            // A quad is added only when all four corners exist. Vertices of cells cut by the
            // boundary still count as samples even without a face.
            for (int i = 0; i < latW; i++) {
                for (int j = 0; j < latH; j++) {
                    int a = gridIds[i, j], b = gridIds[i+1, j],
                        c = gridIds[i+1, j+1], d = gridIds[i, j+1];
                    if (a >= 0 && b >= 0 && c >= 0 && d >= 0)
                        mesh.Faces.AddFace(a, b, c, d);
                }
            }

            // A grid too coarse for a thin or small curve can leave no inside node at all.
            if (mesh.Vertices.Count == 0)
                return null;

            mesh.Normals.ComputeNormals();
            return (plane, mesh);
        }

        /// <summary>
        /// An existing preview is kept as is. If the grid fails, PreviewMesh stays null and a later
        /// call tries again.
        /// </summary>
        void BuildPreviewMesh(ShadowTarget target)
        {
            if (target.PreviewMesh != null)
                return;
            target.PreviewMesh = BuildGridMesh(target)?.mesh;
        }

        (Plane plane, Mesh mesh, List<OccluderMesh> occluders)? BuildBoundarySamples(ShadowTarget target)
        {
            // The cache holds the occluders as well, so document changes made after the first call
            // are not seen while it is set.
            if (target.SamplesCache != null)
                return target.SamplesCache;

            var grid = BuildGridMesh(target);
            if (grid == null)
                return null;
            var (plane, mesh) = grid.Value;

            var occluderMeshes = new List<OccluderMesh>();
            foreach (var obj in _doc.Objects) {
                // The target's own source object is left out so its surface does not shade its own
                // samples.
                if (target.SourceObjectId.HasValue && obj.Id == target.SourceObjectId.Value)
                    continue;
                if (!obj.Visible)
                    continue;
                AppendMeshedOccluder(obj.Geometry, obj, occluderMeshes);
            }

            target.SamplesCache = (plane, mesh, occluderMeshes);
            return target.SamplesCache;
        }

        /// <summary>
        /// Converts one geometry into zero or more occluder meshes. A Brep may give several meshes,
        /// an extrusion contributes at most one, and any unlisted geometry type is ignored.
        /// </summary>
        static void AppendMeshedOccluder(
            GeometryBase geo,
            RhinoObject owner,
            List<OccluderMesh> occluders)
        {
            if (geo is Mesh meshGeo) {
                occluders.Add(new OccluderMesh(meshGeo));
            }
            else if (geo is Brep brepGeo) {
                foreach (var m in Mesh.CreateFromBrep(brepGeo,
                    MeshingParameters.FastRenderMesh) ?? Array.Empty<Mesh>())
                    occluders.Add(new OccluderMesh(m));
            }
            else if (geo is Extrusion ext) {
                var m = ext.GetMesh(MeshType.Any)
                      ?? Mesh.CreateFromBrep(ext.ToBrep(),
                             MeshingParameters.FastRenderMesh)
                           ?.FirstOrDefault();
                if (m != null)
                    occluders.Add(new OccluderMesh(m));
            }
            else if (geo is SubD subd) {
                var m = Mesh.CreateFromSubD(subd, 2);
                if (m != null)
                    occluders.Add(new OccluderMesh(m));
            }
            else if (geo is InstanceReferenceGeometry &&
                     owner is InstanceObject inst) {
                // Block references are expanded only when the owning object is an InstanceObject,
                // which needs the transforms from Explode.
                AppendInstanceOccluders(inst, occluders);
            }
        }

        static void AppendInstanceOccluders(InstanceObject inst, List<OccluderMesh> occluders)
        {
            RhinoObject[] pieces;
            Transform[] xforms;
            try {
                // Any exception while exploding just means this instance adds no occluders.
                inst.Explode(true, out pieces, out _, out xforms);
            }
            catch {
                return;
            }
            if (pieces == null)
                return;
            for (int i = 0; i < pieces.Length; i++) {
                var obj = pieces[i];
                if (obj == null || !obj.Visible)
                    continue;
                // The piece's geometry is duplicated before the instance transform is applied, so
                // the exploded object itself is not moved.
                var geo = obj.Geometry?.Duplicate();
                if (geo == null)
                    continue;
                if (xforms != null && i < xforms.Length)
                    geo.Transform(xforms[i]);
                // The owner is passed as null, so an instance reference among the pieces adds
                // nothing.
                AppendMeshedOccluder(geo, null, occluders);
            }
        }

        /// <summary>
        /// sunVector points from the sun into the scene, so it is negated to get the ray direction.
        /// Unlike the union routine, there is no check for the sun being below the horizon here.
        /// </summary>
        double? ComputeShadowCoverage(ShadowTarget target, Vector3d sunVector)
        {
            var samples = BuildBoundarySamples(target);
            if (samples == null)
                return null;
            var (_, mesh, occluders) = samples.Value;

            int total = mesh.Vertices.Count;
            if (total == 0)
                return null;
            if (occluders.Count == 0)
                return 0;

            var toSun = -sunVector;
            if (!toSun.Unitize())
                return null;

            int shaded = 0;
            foreach (var v in mesh.Vertices) {
                var origin = (Point3d)v;
                // Starting the ray ten tolerances toward the sun, for example 0.01 units at a
                // tolerance of 0.001, keeps it from hitting geometry lying on the sample itself.
                var ray = new Ray3d(origin + toSun * _doc.ModelAbsoluteTolerance * 10, toSun);
                if (RayHitsAny(ray, occluders))
                    shaded++;
            }
            // For example, 37 shaded samples out of 200 gives 18.5.
            return 100.0 * shaded / total;
        }

        double? ComputeShadowCoverageUnion(
            ShadowTarget target, List<DateTime> group, List<double> hours)
        {
            var samples = BuildBoundarySamples(target);
            if (samples == null)
                return null;
            var (_, mesh, occluders) = samples.Value;

            int total = mesh.Vertices.Count;
            if (total == 0)
                return null;
            if (occluders.Count == 0)
                return 0;

            // A sample counts once, at the first moment it is shaded, and is not cast again after
            // that.
            var shaded = new bool[total];
            int shadedCount = 0;

            foreach (var day in group) {
                foreach (var hr in hours) {
                    var sun = ResolveSunVector(CombineDateHour(day, hr), out _);
                    // A Z of zero or more means the sun is at or below the horizon, so that time
                    // is skipped.
                    if (sun.Z >= -1e-6)
                        continue;
                    var toSun = -sun;
                    if (!toSun.Unitize())
                        continue;
                    for (int i = 0; i < total; i++) {
                        if (shaded[i])
                            continue;
                        var origin = (Point3d)mesh.Vertices[i];
                        var ray = new Ray3d(origin + toSun * _doc.ModelAbsoluteTolerance * 10, toSun);
                        if (RayHitsAny(ray, occluders)) {
                            shaded[i] = true;
                            shadedCount++;
                        }
                    }
                }
            }
            return 100.0 * shadedCount / total;
        }

        /// <summary>
        /// Adds weight w to a sample for each step in which it is shaded. With half-hour steps of w
        /// = 0.5, a sample shaded in four steps ends at 2.0. All inputs come in as parameters, with
        /// no use of instance fields.
        /// </summary>
        static double[] ComputeShadowHoursWork(
            Plane plane,
            Mesh mesh,
            List<OccluderMesh> occluders,
            double modelTolerance,
            List<(DateTime day, double hr, double w)> steps,
            Func<DateTime, Vector3d> resolveSun,
            System.Threading.CancellationToken ct,
            IProgress<int> progress)
        {
            var total = mesh.Vertices.Count;
            var hours = new double[total];
            int done = 0;

            foreach (var (day, hr, w) in steps) {
                // Cancellation is checked once per step, before any rays are cast for it.
                ct.ThrowIfCancellationRequested();

                var sun = resolveSun(CombineDateHour(day, hr));
                if (sun.Z < -1e-6) {
                    var toSun = -sun;
                    if (toSun.Unitize()) {
                        for (int i = 0; i < total; i++) {
                            var origin = (Point3d)mesh.Vertices[i];
                            var ray = new Ray3d(origin + toSun * modelTolerance * 10, toSun);
                            if (RayHitsAny(ray, occluders))
                                hours[i] += w;
                        }
                    }
                }

                done++;
                if (progress != null)
                    progress.Report((int)(100.0 * done / Math.Max(1, steps.Count)));
            }

            return hours;
        }

        /// <summary>
        /// Stops at the first occluder the ray hits, so occluder order changes speed but not the
        /// result. MeshRay returns a negative value on a miss.
        /// </summary>
        static bool RayHitsAny(Ray3d ray, List<OccluderMesh> occluders)
        {
            foreach (var occ in occluders) {
                if (!RayHitsBBox(ray, occ.BBox))
                    continue;
                var t = Rhino.Geometry.Intersect.Intersection.MeshRay(occ.Mesh, ray);
                if (t >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Slab test that narrows [tMin, tMax] axis by axis. A direction parallel to an axis passes
        /// only if the origin already lies inside that slab.
        /// </summary>
        static bool RayHitsBBox(Ray3d ray, BoundingBox box)
        {
            double tMin = double.NegativeInfinity, tMax = double.PositiveInfinity;
            var origin = ray.Position;
            var dir = ray.Direction;
            for (int axis = 0; axis < 3; axis++) {
                double o = axis == 0 ? origin.X : axis == 1 ? origin.Y : origin.Z;
                double d = axis == 0 ? dir.X : axis == 1 ? dir.Y : dir.Z;
                double mn = axis == 0 ? box.Min.X : axis == 1 ? box.Min.Y : box.Min.Z;
                double mx = axis == 0 ? box.Max.X : axis == 1 ? box.Max.Y : box.Max.Z;
                if (Math.Abs(d) < 1e-12) {
                    if (o < mn || o > mx)
                        return false;
                    continue;
                }
                double t1 = (mn - o) / d;
                double t2 = (mx - o) / d;
                if (t1 > t2) { var tmp = t1; t1 = t2; t2 = tmp; }
                tMin = Math.Max(tMin, t1);
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax)
                    return false;
            }
            // tMax ≥ 0 rejects boxes lying wholly behind the origin. An origin inside the box
            // gives tMin < 0 but still counts as a hit.
            return tMax >= 0;
        }

        /// <summary>
        /// Mode 0 yields the picked date or today, mode 1 yields four fixed dates in the current
        /// year, and mode 2 yields every day of the current year. Any other index yields nothing.
        /// </summary>
        IEnumerable<DateTime> ExportDates()
        {
            int year = DateTime.Today.Year;
            switch (_dateMode.SelectedIndex) {
                case 0:
                    yield return _date.Value ?? DateTime.Today;
                    break;
                case 1:
                    yield return new DateTime(year, 3, 20);
                    yield return new DateTime(year, 6, 21);
                    yield return new DateTime(year, 9, 23);
                    yield return new DateTime(year, 12, 21);
                    break;
                case 2:
                    var start = new DateTime(year, 1, 1);
                    int days = DateTime.IsLeapYear(year) ? 366 : 365;
                    for (int i = 0; i < days; i++)
                        yield return start.AddDays(i);
                    break;
            }
        }

        DateTime PreviewDate()
        {
            if (IsSingleDay)
                return _date.Value ?? DateTime.Today;
            // In the other modes, the first export date is used: March 20 in mode 1, or January 1
            // in mode 2.
            return ExportDates().First();
        }

        static string? KeyDateName(DateTime date)
        {
            // Only month and day are matched, so the names apply in any year.
            return (date.Month, date.Day) switch {
                (3, 20) => "Spring Equinox",
                (6, 21) => "Summer Solstice",
                (9, 23) => "Fall Equinox",
                (12, 21) => "Winter Solstice",
                _ => null,
            };
        }

        static string FormatDateLabel(DateTime when)
        {
            var keyDate = KeyDateName(when);
            var suffix = keyDate != null ? $" ({keyDate})" : "";
            // A June 21 at 14:30 ends in "06-21 2:30 PM (Summer Solstice)".
            return when.ToString("yyyy-MM-dd h:mm tt", CultureInfo.InvariantCulture) + suffix;
        }

        static string FormatHour12(double decimalHour)
        {
            // Wraps any value into [0, 24): -1 becomes 23, shown as "11:00 PM", and 25.5 becomes
            // 1.5, shown as "1:30 AM".
            var ts = TimeSpan.FromHours((decimalHour % 24 + 24) % 24);
            var dt = DateTime.Today.Add(ts);
            return dt.ToString("h:mm tt", CultureInfo.InvariantCulture);
        }

        static string FormatHourCompact(double decimalHour)
        {
            var ts = TimeSpan.FromHours((decimalHour % 24 + 24) % 24);
            var dt = DateTime.Today.Add(ts);
            // The whole-hour test uses the unwrapped input. So 13 gives "1PM", 13.25 gives
            // "1:15PM", and 24 wraps to "12AM".
            bool whole = Math.Abs(decimalHour - Math.Round(decimalHour)) < 1e-6;
            return dt.ToString(whole ? "htt" : "h:mmtt", CultureInfo.InvariantCulture);
        }
    }
}
