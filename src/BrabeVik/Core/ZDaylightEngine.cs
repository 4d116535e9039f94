/*
 * Computes annual daylight results per sample point against occluding geometry taken from a Rhino
 * document, and builds the meshes used to sample and show them. CollectOccluders or
 * CollectOccludersFromIds flattens meshes, breps, extrusions, SubDs and exploded block members
 * into one occluder mesh. ComputeAnnualDaylight first builds fixed per-point sky-patch and bounce
 * weights, then walks the occupied weather-file hours, scaling those weights by Perez patch
 * radiances and adding a cached direct-sun test. BuildSampleGridMesh makes the sample points by
 * projecting a plane grid onto surfaces, and ColorByDaylight maps the returned per-vertex values
 * onto a color ramp.
 */
namespace BrabeVik
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Threading;
    using Rhino;
    using Rhino.DocObjects;
    using Rhino.Geometry;
    using Rhino.Geometry.Intersect;

    public static class ZDaylightEngine
    {
        /// <summary>
        /// Hidden and locked objects are enumerated too. CollectOccluders then drops hidden objects
        /// and objects on hidden layers through IsObjectVisible, so locked and reference objects
        /// still block light.
        /// </summary>
        public static readonly ObjectEnumeratorSettings OccluderEnumSettings = new ObjectEnumeratorSettings
        {
            NormalObjects = true,
            ReferenceObjects = true,
            HiddenObjects = true,
            LockedObjects = true
        };

        /// <summary>
        /// Preview colors that BuildClassificationPreviewMesh assigns per ReflClass band.
        /// </summary>
        public static readonly Color ClassCeilingColor = Color.FromArgb(90, 140, 230);
        public static readonly Color ClassWallColor = Color.FromArgb(230, 170, 60);
        public static readonly Color ClassFloorColor = Color.FromArgb(90, 170, 90);
        public static readonly Color ClassOtherColor = Color.FromArgb(160, 160, 160);

        /// <summary>
        /// A null MemberId excludes the whole object with that Id. A set MemberId excludes only
        /// that member when the instance with Id is exploded. The implicit conversion from Guid
        /// gives the whole-object form.
        /// </summary>
        public readonly struct OccluderExclusion
        {
            public readonly Guid Id;
            public readonly Guid? MemberId;
            public OccluderExclusion(Guid id, Guid? memberId = null)
            {
                Id = id;
                MemberId = memberId;
            }
            public static implicit operator OccluderExclusion(Guid id) => new(id);
        }

        /// <summary>
        /// Merges the meshed geometry of every visible, not wholly excluded document object into
        /// one mesh and recomputes its vertex normals at the end. The exclusion check is a linear
        /// scan for each object.
        /// </summary>
        public static Mesh CollectOccluders(RhinoDoc doc, ICollection<OccluderExclusion> exclusions)
        {
            var combined = new Mesh();

            foreach (var obj in doc.Objects.GetObjectList(OccluderEnumSettings))
            {
                // Only whole-object exclusions are applied here. Member exclusions pass down to
                // AppendExplodedInstance.
                if (exclusions.Any(e => e.Id == obj.Id && e.MemberId == null))
                    continue;
                if (!IsObjectVisible(doc, obj))
                    continue;
                AppendMeshedGeometry(doc, combined, obj.Geometry, obj, exclusions);
            }

            combined.Normals.ComputeNormals();
            return combined;
        }

        /// <summary>
        /// An object counts as visible only when it is not hidden and its layer and every ancestor
        /// layer are visible. The walk stops at a layer whose ParentLayerId is Guid.Empty or whose
        /// parent cannot be found.
        /// </summary>
        public static bool IsObjectVisible(RhinoDoc doc, RhinoObject obj)
        {
            if (obj.IsHidden)
                return false;
            var lay = doc.Layers[obj.Attributes.LayerIndex];
            while (lay != null)
            {
                if (!lay.IsVisible)
                    return false;
                lay = lay.ParentLayerId == Guid.Empty ? null : doc.Layers.FindId(lay.ParentLayerId);
            }
            return true;
        }

        /// <summary>
        /// Works like CollectOccluders but over the given ids. Top-level objects are not checked
        /// for visibility, and ids that no longer resolve are skipped. Block members still pass
        /// through the visibility check in AppendExplodedInstance.
        /// </summary>
        public static Mesh CollectOccludersFromIds(RhinoDoc doc, ICollection<Guid> occluderIds, ICollection<OccluderExclusion> exclusions)
        {
            var combined = new Mesh();

            foreach (var id in occluderIds)
            {
                if (exclusions.Any(e => e.Id == id && e.MemberId == null))
                    continue;
                var o = doc.Objects.FindId(id);
                if (o != null)
                    AppendMeshedGeometry(doc, combined, o.Geometry, o, exclusions);
            }

            combined.Normals.ComputeNormals();
            return combined;
        }

        /// <summary>
        /// Geometry of any other type, such as curves or points, adds nothing. An instance
        /// reference needs its InstanceObject owner to explode it, so when this is called without
        /// an owner, as for exploded members, an instance reference is ignored.
        /// </summary>
        private static void AppendMeshedGeometry(RhinoDoc doc, Mesh combined, GeometryBase? geo, RhinoObject? owner = null, ICollection<OccluderExclusion>? exclusions = null)
        {
            switch (geo)
            {
                case Mesh m:
                    combined.Append(m);
                    break;
                case Brep br:
                    // The fast render meshing keeps occlusion cheap at the cost of surface
                    // accuracy. A null result adds nothing.
                    var arr = Mesh.CreateFromBrep(br, MeshingParameters.FastRenderMesh);
                    if (arr != null)
                        foreach (var x in arr)
                            combined.Append(x);
                    break;
                case Extrusion ex:
                    var exArr = Mesh.CreateFromBrep(ex.ToBrep(), MeshingParameters.FastRenderMesh);
                    if (exArr != null)
                        foreach (var x in exArr)
                            combined.Append(x);
                    break;
                case SubD sd:
                    // SubD is meshed at density level 2.
                    var sdm = Mesh.CreateFromSubD(sd, 2);
                    if (sdm != null)
                        combined.Append(sdm);
                    break;
                case InstanceReferenceGeometry _:
                    if (owner is InstanceObject instObj)
                        AppendExplodedInstance(doc, combined, instObj, exclusions);
                    break;
            }
        }

        /// <summary>
        /// Explodes the instance, including nested instances, into members with their placement
        /// transforms. If Explode throws, the instance contributes nothing. Members listed in
        /// exclusions under this instance's Id, and members that are hidden or on hidden layers,
        /// are skipped. Each remaining member's geometry is duplicated, so transforming it leaves
        /// the document object in place.
        /// </summary>
        private static void AppendExplodedInstance(RhinoDoc doc, Mesh combined, InstanceObject inst, ICollection<OccluderExclusion>? exclusions)
        {
            RhinoObject[]? members;
            Transform[]? xforms;
            ObjectAttributes[]? attributes;
            try
            {
                inst.Explode(true, out members, out attributes, out xforms);
            }
            catch
            {
                return;
            }
            if (members == null)
                return;

            var excludedMembers = exclusions == null
                ? null
                : exclusions.Where(e => e.Id == inst.Id && e.MemberId != null).Select(e => e.MemberId!.Value).ToHashSet();

            for (int i = 0; i < members.Length; i++)
            {
                var member = members[i];
                if (member == null)
                    continue;
                if (excludedMembers != null && excludedMembers.Contains(member.Id))
                    continue;
                if (!IsObjectVisible(doc, member))
                    continue;
                var g = member.Geometry?.Duplicate();
                if (g == null)
                    continue;
                // The transform is applied only when the array covers this member's index.
                if (xforms != null && i < xforms.Length)
                    g.Transform(xforms[i]);
                AppendMeshedGeometry(doc, combined, g);
            }
        }

        /// <summary>
        /// Builds a separate preview mesh in which each face gets its own three or four vertices,
        /// so one flat color fills the face. Each face is pushed out along its normal by one inch
        /// converted to document units; in millimeters, unit is 25.4, so faces shift 25.4 mm. Each
        /// face's color comes from ClassifyReflectanceCategory.
        /// </summary>
        public static Mesh BuildClassificationPreviewMesh(Mesh occluders, UnitSystem unitSystem)
        {
            var mesh = occluders.DuplicateMesh();
            mesh.FaceNormals.ComputeFaceNormals();
            double unit = RhinoMath.UnitScale(UnitSystem.Inches, unitSystem);
            var preview = new Mesh();

            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var face = mesh.Faces[i];
                var normal = mesh.FaceNormals[i];
                // An invalid or zero normal falls back to +Z, which ClassifyReflectanceCategory
                // reads as Floor.
                if (!normal.IsValid || normal.IsZero)
                    normal = new Vector3f(0, 0, 1);
                var offset = new Point3f(
                    (float)(normal.X * unit),
                    (float)(normal.Y * unit),
                    (float)(normal.Z * unit));
                var cat = ClassifyReflectanceCategory(new Vector3d(normal.X, normal.Y, normal.Z));
                var color = cat switch
                {
                    ReflClass.Ceiling => ClassCeilingColor,
                    ReflClass.Floor => ClassFloorColor,
                    ReflClass.Wall => ClassWallColor,
                    _ => ClassOtherColor
                };

                int ia = preview.Vertices.Add(mesh.Vertices[face.A] + offset);
                int ib = preview.Vertices.Add(mesh.Vertices[face.B] + offset);
                int ic = preview.Vertices.Add(mesh.Vertices[face.C] + offset);
                preview.VertexColors.Add(color);
                preview.VertexColors.Add(color);
                preview.VertexColors.Add(color);

                if (face.IsQuad)
                {
                    int id = preview.Vertices.Add(mesh.Vertices[face.D] + offset);
                    preview.VertexColors.Add(color);
                    preview.Faces.AddFace(ia, ib, ic, id);
                }
                else
                {
                    preview.Faces.AddFace(ia, ib, ic);
                }
            }

            preview.Normals.ComputeNormals();
            return preview;
        }

        /// <summary>
        /// MeshRay returns a negative parameter when the ray misses.
        /// </summary>
        public static bool RayHitsAny(Ray3d ray, Mesh occluders) =>
            Intersection.MeshRay(occluders, ray) >= 0;

        /// <summary>
        /// Reports the point along the ray and a normal rebuilt from the first three vertices of
        /// the first hit face as AB × AC. The sign of that normal therefore follows the vertex
        /// winding, and a quad's fourth vertex is ignored. A degenerate face whose normal cannot be
        /// unitized counts as no hit.
        /// </summary>
        private static bool TryRayHit(Ray3d ray, Mesh occluders, out Point3d hitPoint, out Vector3d hitNormal)
        {
            hitPoint = Point3d.Unset;
            hitNormal = Vector3d.Unset;
            double param = Intersection.MeshRay(occluders, ray, out var faceIndices);
            if (param < 0 || faceIndices == null || faceIndices.Length == 0)
                return false;

            int fi = faceIndices[0];
            var face = occluders.Faces[fi];
            var a = occluders.Vertices[face.A];
            var b = occluders.Vertices[face.B];
            var c = occluders.Vertices[face.C];
            var n = Vector3d.CrossProduct(new Vector3d(b - a), new Vector3d(c - a));
            if (!n.Unitize())
                return false;

            hitPoint = ray.PointAt(param);
            hitNormal = n;
            return true;
        }

        public enum ReflClass { Ceiling, Wall, Floor, Other }

        /// <summary>
        /// Classifies by the angle between the normal and the vertical axis. Under 30° is a
        /// horizontal surface: an upward normal is Floor and a downward one is Ceiling. Over 60° is
        /// Wall, and anything between is Other. For example, (0,0,-1) gives 0°, so Ceiling; (1,0,1)
        /// unitizes to Z ≈ 0.707, giving 45°, so Other.
        /// </summary>
        public static ReflClass ClassifyReflectanceCategory(Vector3d faceNormal)
        {
            if (!faceNormal.IsValid || faceNormal.IsZero)
                return ReflClass.Other;
            var n = faceNormal;
            n.Unitize();
            // Math.Abs folds up and down onto the same angle, and Clamp keeps rounding just above
            // 1 from making Acos return NaN.
            double latDeg = RhinoMath.ToDegrees(Math.Acos(Math.Clamp(Math.Abs(n.Z), -1.0, 1.0)));
            if (latDeg < 30)
                return n.Z > 0 ? ReflClass.Floor : ReflClass.Ceiling;
            if (latDeg > 60)
                return ReflClass.Wall;
            return ReflClass.Other;
        }

        /// <summary>
        /// Holds one reflectance value per surface class. When UseUniform is set, Uniform replaces
        /// all of them.
        /// </summary>
        public struct ReflectanceSettings
        {
            public double Ceiling, Wall, Floor, Other, Uniform;
            public bool UseUniform;
        }

        /// <summary>
        /// Uses the same angle bands as ClassifyReflectanceCategory, so the preview colors match
        /// the reflectance that is applied. A change to one should be made to both.
        /// </summary>
        public static double ClassifyReflectance(Vector3d faceNormal, ReflectanceSettings r)
        {
            if (r.UseUniform)
                return r.Uniform;
            if (!faceNormal.IsValid || faceNormal.IsZero)
                return r.Other;
            var n = faceNormal;
            n.Unitize();
            double latDeg = RhinoMath.ToDegrees(Math.Acos(Math.Clamp(Math.Abs(n.Z), -1.0, 1.0)));
            if (latDeg < 30)
                return n.Z > 0 ? r.Floor : r.Ceiling;
            if (latDeg > 60)
                return r.Wall;
            return r.Other;
        }

        /// <summary>
        /// Builds the per-point weights that stay the same for every hour. For each sky patch
        /// facing the point (cosine with the point normal above zero), the weight wi is that cosine
        /// times the patch solid angle. If the ray toward the patch is clear, wi goes into
        /// skyCoeff[k]. If it hits an occluder, wi times the reflectance of the hit face adds to
        /// bounceCoeff. openFraction is the clear weight divided by the total facing weight.
        /// </summary>
        private static void BuildDaylightCoefficients(
            IReadOnlyList<Point3d> samplePoints,
            IReadOnlyList<Vector3d> pointNormals,
            Mesh occluders,
            ReflectanceSettings reflectance,
            double tol,
            CancellationToken ct,
            out double[][] skyCoeff,
            out double[] bounceCoeff,
            out double[] openFraction)
        {
            var patches = ZSkyPatches.Patches;
            int n = samplePoints.Count;
            skyCoeff = new double[n][];
            bounceCoeff = new double[n];
            openFraction = new double[n];

            for (int si = 0; si < n; si++)
            {
                ct.ThrowIfCancellationRequested();
                var p = samplePoints[si];
                // A missing, invalid or zero normal falls back to +Z.
                var sn = si < pointNormals.Count && pointNormals[si].IsValid && !pointNormals[si].IsZero
                    ? pointNormals[si]
                    : Vector3d.ZAxis;
                sn.Unitize();

                var sky = new double[patches.Count];
                double bounce = 0;
                double solidAngleOpen = 0;
                double solidAngleTotal = 0;

                for (int k = 0; k < patches.Count; k++)
                {
                    var dir = patches[k].Direction;
                    double cos = (sn * dir);
                    if (cos <= 0)
                        continue;

                    double wi = cos * patches[k].SolidAngle;
                    solidAngleTotal += wi;

                    // The ray starts ten model tolerances along its direction so it does not hit
                    // the surface the point lies on.
                    if (TryRayHit(new Ray3d(p + dir * tol * 10, dir), occluders, out _, out var hitNormal))
                    {
                        double rho = ClassifyReflectance(hitNormal, reflectance);
                        bounce += rho * wi;
                    }
                    else
                    {
                        sky[k] = wi;
                        solidAngleOpen += wi;
                    }
                }

                skyCoeff[si] = sky;
                bounceCoeff[si] = bounce;
                // A point with no facing patches gets an open fraction of 0 instead of dividing by
                // zero.
                openFraction[si] = solidAngleTotal > 1e-9 ? solidAngleOpen / solidAngleTotal : 0;
            }
        }

        /// <summary>
        /// Fraction is each point's share of occupied hours at or above the lux threshold, and
        /// VertexSdaPercent rescales it to 0–100.
        /// </summary>
        public struct SdaResult
        {
            public double[] Fraction;
            public double SdaPercent;
            public int OccupiedHourCount;
            public double[] VertexSdaPercent => Fraction?.Select(f => 100.0 * f).ToArray();
            public int PointCount => Fraction?.Length ?? 0;
        }

        /// <summary>
        /// ExceedHours counts the hours in which direct lux reached the threshold. FailCount uses
        /// the same strict "more than MaxHours" test as AseFailPercent.
        /// </summary>
        public struct AseResult
        {
            public int[] ExceedHours;
            public double AseFailPercent;
            public int MaxHours;
            /// <summary>Per-point exceed hours on a scale where 100 is the Max Hours line (≤ 100 passes).</summary>
            public double[] VertexAsePercent { get { int max = MaxHours; return ExceedHours?.Select(h => 100.0 * h / max).ToArray(); } }
            public int FailCount { get { int max = MaxHours; return ExceedHours?.Count(h => h > max) ?? 0; } }
            public double FailPercent => AseFailPercent;
        }

        /// <summary>
        /// Each array holds each point's share of occupied hours in one band. Hours skipped because
        /// the sun is at or below the horizon fall in no band, so a point's four shares can add up
        /// to less than 1.
        /// </summary>
        public struct UdiResult
        {
            public double[] FellFraction;
            public double[] SupplementFraction;
            public double[] AutonomousFraction;
            public double[] ExceededFraction;
            public double FellPercent;
            public double SupplementPercent;
            public double AutonomousPercent;
            public double ExceededPercent;
            public double[] VertexAutonomousPercent => AutonomousFraction?.Select(f => 100.0 * f).ToArray();
            public int TotalCount => AutonomousFraction?.Length ?? 0;
        }

        /// <summary>Four UDI ranges split at the 300 lux supplement boundary.</summary>
        public const double UdiSupplementBoundary = 300;

        /// <summary>
        /// Returns results with zero-filled arrays when there are no sample points or no occupied
        /// hours. Otherwise the coefficients are built once, and then each occupied hour with the
        /// sun above the horizon is evaluated at every point. Progress is reported from 0 to 100.
        /// Cancellation is checked per point in both stages.
        /// </summary>
        public static (SdaResult sda, AseResult ase, UdiResult udi) ComputeAnnualDaylight(
            RhinoDoc doc,
            IReadOnlyList<Point3d> samplePoints,
            IReadOnlyList<Vector3d> pointNormals,
            ZEpwFile epw,
            Mesh occluders,
            double thresholdLux,
            double occupiedFraction,
            double aseThresholdLux,
            int aseMaxHours,
            int occStartHour,
            int occEndHour,
            ReflectanceSettings reflectance,
            CancellationToken ct,
            IProgress<int>? progress = null,
            double udiLowerLux = 100,
            double udiUpperLux = 3000)
        {
            double tol = doc.ModelAbsoluteTolerance;
            int n = samplePoints.Count;
            var sda = new SdaResult { Fraction = new double[n] };
            var ase = new AseResult { ExceedHours = new int[n], MaxHours = aseMaxHours };
            var udi = new UdiResult
            {
                FellFraction = new double[n],
                SupplementFraction = new double[n],
                AutonomousFraction = new double[n],
                ExceededFraction = new double[n]
            };

            if (n == 0)
                return (sda, ase, udi);

            progress?.Report(0);
            BuildDaylightCoefficients(samplePoints, pointNormals, occluders, reflectance, tol, ct,
                out var skyCoeff, out var bounceCoeff, out var openFraction);

            // Both hour bounds are inclusive, so start 8 and end 17 keep ten records per day.
            // Every kept hour is in the denominator, even a night hour that is skipped later.
            var occupiedHours = epw.Hours
                .Where(h => h.Hour >= occStartHour && h.Hour <= occEndHour)
                .ToList();
            sda.OccupiedHourCount = occupiedHours.Count;
            if (occupiedHours.Count == 0)
                return (sda, ase, udi);

            var directBlockCache = new Dictionary<(int si, long sunKey), bool>();
            var countSda = new int[n];
            var countFell = new int[n];
            var countSupp = new int[n];
            var countAuto = new int[n];
            var countExcess = new int[n];

            for (int oi = 0; oi < occupiedHours.Count; oi++)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report((int)Math.Round(100.0 * oi / occupiedHours.Count));

                var r = occupiedHours[oi];
                // A leap year is used only for the 29th of the second month, so that record still
                // makes a valid date. The sun is placed at the middle of the hour.
                var date = new DateTime(r.Month == 2 && r.Day == 29 ? 2000 : 2001, r.Month, r.Day);
                var sun = ZSunMath.SunVector(doc, epw.Latitude, epw.Longitude,
                    ZSunMath.CombineDateHour(date, r.Hour + 0.5), out double alt);
                if (alt <= 0)
                    continue;

                // The negated sun vector points from the sample toward the sun, and it serves as
                // both the sky-model input and the direct-sun ray.
                var rayDir = -sun;
                if (!rayDir.Unitize())
                    continue;

                var radianceBasis = ZPerezSky.PatchRadiances(r.DniWm2, r.DhiWm2, r.DhiLux, rayDir);
                // Example: DhiLux 20000 gives 20000 × 0.15 / π ≈ 955.
                double groundLux = r.DhiLux * 0.15 / Math.PI;
                double azDeg = RhinoMath.ToDegrees(Math.Atan2(rayDir.Y, rayDir.X));
                double altDeg = RhinoMath.ToDegrees(Math.Asin(Math.Clamp(rayDir.Z, -1.0, 1.0)));
                // Rounds the azimuth and altitude to whole degrees and packs them into one key.
                // Because the altitude stays within ±90, different azimuths never collide. For
                // example, azimuth 135.4 and altitude 42.6 give 13500043. Hours whose sun falls in
                // the same degree cell reuse one occlusion ray per point.
                long sunKey = (long)Math.Round(azDeg / 1.0) * 100000L + (long)Math.Round(altDeg / 1.0);

                for (int si = 0; si < n; si++)
                {
                    ct.ThrowIfCancellationRequested();
                    double skyLux = 0;
                    var sky = skyCoeff[si];
                    for (int k = 0; k < sky.Length; k++)
                        skyLux += sky[k] * radianceBasis[k];

                    // Bounce light scales the hour's ground value by the point's reflected-patch
                    // weight and by its open fraction.
                    double bounceLux = groundLux * bounceCoeff[si] * openFraction[si];

                    double directLux = 0;
                    var sn = si < pointNormals.Count ? pointNormals[si] : Vector3d.ZAxis;
                    double cos = sn * rayDir;
                    if (cos > 0)
                    {
                        var key = (si, sunKey);
                        if (!directBlockCache.TryGetValue(key, out bool open))
                        {
                            var p = samplePoints[si];
                            open = !RayHitsAny(new Ray3d(p + rayDir * tol * 10, rayDir), occluders);
                            directBlockCache[key] = open;
                        }

                        if (open)
                            directLux = r.DniLux * cos;
                    }

                    // The lux threshold uses the total of sky, bounce and direct light. The ASE
                    // count below uses direct light only.
                    double totalLux = skyLux + bounceLux + directLux;

                    if (totalLux >= thresholdLux)
                        countSda[si]++;

                    if (directLux >= aseThresholdLux)
                        ase.ExceedHours[si]++;

                    // UDI: fell (<lower), supplement (<300 lux boundary), autonomous, exceeded (>=upper).
                    if (totalLux < udiLowerLux) countFell[si]++;
                    else if (totalLux < UdiSupplementBoundary) countSupp[si]++;
                    else if (totalLux < udiUpperLux) countAuto[si]++;
                    else countExcess[si]++;
                }
            }

            progress?.Report(100);

            // SdaPercent is the share of points whose fraction reaches occupiedFraction; for
            // example, 40 of 80 points gives 50. AseFailPercent counts points with more than
            // aseMaxHours. Each UDI percent is the mean of the per-point fractions times 100.
            int sdaPass = 0;
            int aseFail = 0;
            double sumFell = 0, sumSupp = 0, sumAuto = 0, sumExcess = 0;
            for (int i = 0; i < n; i++)
            {
                sda.Fraction[i] = countSda[i] / (double)occupiedHours.Count;
                if (sda.Fraction[i] >= occupiedFraction)
                    sdaPass++;

                if (ase.ExceedHours[i] > aseMaxHours)
                    aseFail++;

                udi.FellFraction[i] = countFell[i] / (double)occupiedHours.Count;
                udi.SupplementFraction[i] = countSupp[i] / (double)occupiedHours.Count;
                udi.AutonomousFraction[i] = countAuto[i] / (double)occupiedHours.Count;
                udi.ExceededFraction[i] = countExcess[i] / (double)occupiedHours.Count;
                sumFell += udi.FellFraction[i];
                sumSupp += udi.SupplementFraction[i];
                sumAuto += udi.AutonomousFraction[i];
                sumExcess += udi.ExceededFraction[i];
            }

            sda.SdaPercent = 100.0 * sdaPass / n;
            ase.AseFailPercent = 100.0 * aseFail / n;
            udi.FellPercent = 100.0 * sumFell / n;
            udi.SupplementPercent = 100.0 * sumSupp / n;
            udi.AutonomousPercent = 100.0 * sumAuto / n;
            udi.ExceededPercent = 100.0 * sumExcess / n;

            return (sda, ase, udi);
        }

        /// <summary>
        /// Spans the breps' and meshes' bounding box in plane coordinates with a grid of about area
        /// × density cells. nx follows the aspect ratio: a 10 × 5 area at density 2 gives a target
        /// of 100, nx = round(√200) = 14 and ny = round(100/14) = 7, so 15 × 8 nodes. Returns null
        /// for empty input, for more than 250000 nodes, or when no node hits geometry.
        /// </summary>
        public static Mesh? BuildSampleGridMesh(List<Brep> breps, List<Mesh> meshes, Plane plane,
            double pointsPerUnitArea, double tol, out int actualCount)
        {
            actualCount = 0;
            pointsPerUnitArea = Math.Max(1e-9, pointsPerUnitArea);
            var bb = BoundingBox.Empty;
            foreach (var b in breps)
                bb.Union(b.GetBoundingBox(plane));
            foreach (var m in meshes)
                bb.Union(m.GetBoundingBox(plane));
            if (!bb.IsValid)
                return null;

            double minX = bb.Min.X;
            double maxX = bb.Max.X;
            double minY = bb.Min.Y;
            double maxY = bb.Max.Y;
            double rectW = Math.Max(1e-9, maxX - minX);
            double rectH = Math.Max(1e-9, maxY - minY);

            // Spacing ~ sqrt(1/PointsPerUnitArea), so the resulting mesh mirrors PointsPerUnitArea.
            int targetCount = Math.Max(1, (int)Math.Round(rectW * rectH * pointsPerUnitArea));
            double aspect = rectW / rectH;
            int nx = Math.Max(1, (int)Math.Round(Math.Sqrt(targetCount * aspect)));
            int ny = Math.Max(1, (int)Math.Round(targetCount / (double)nx));
            const long MaxGridPoints = 250000L;
            if ((long)(nx + 1) * (ny + 1) > MaxGridPoints)
                return null;

            var axis = plane.ZAxis;
            axis.Unitize();
            // Starting at least 1 unit, and one box diagonal above the box top, puts every ray
            // origin above all input geometry in plane coordinates.
            double startOffset = Math.Max(1.0, bb.Max.Z + bb.Diagonal.Length);

            var grid = new int[nx + 1, ny + 1];
            var mesh = new Mesh();
            for (int i = 0; i <= nx; i++)
            {
                double u = minX + (i / (double)nx) * rectW;
                for (int j = 0; j <= ny; j++)
                {
                    double v = minY + (j / (double)ny) * rectH;
                    var origin = plane.PointAt(u, v) + axis * startOffset;
                    // A node that misses all geometry is marked -1. A quad is added below only
                    // when all four of its corners hit, so gaps in the geometry stay open.
                    // actualCount counts hit vertices, not faces.
                    if (ZElevationEngine.ProjectAlong(breps, meshes, origin, -axis, tol, out var h))
                        grid[i, j] = mesh.Vertices.Add(h);
                    else
                        grid[i, j] = -1;
                }
            }

            for (int i = 0; i < nx; i++)
            {
                for (int j = 0; j < ny; j++)
                {
                    int ia = grid[i, j];
                    int ib = grid[i + 1, j];
                    int ic = grid[i + 1, j + 1];
                    int id = grid[i, j + 1];
                    if (ia >= 0 && ib >= 0 && ic >= 0 && id >= 0)
                        mesh.Faces.AddFace(ia, ib, ic, id);
                }
            }

            if (mesh.Vertices.Count == 0)
                return null;
            mesh.Normals.ComputeNormals();
            actualCount = mesh.Vertices.Count;
            return mesh;
        }

        /// <summary>
        /// Normalizes each value as (value − minVal) / range before sampling the stops. For
        /// example, minVal 0, maxVal 100 and a value of 25 sample at 0.25. A vertex beyond
        /// vertexValues counts as minVal, and range has a floor of 1e-9 so equal bounds do not
        /// divide by zero.
        /// </summary>
        public static Mesh ColorByDaylight(Mesh m, double[] vertexValues, IReadOnlyList<ZElevationEngine.Stop> stops,
            double minVal, double maxVal, bool blur = true)
        {
            double ValueAt(int vi) => vi < vertexValues.Length ? vertexValues[vi] : minVal;

            double range = Math.Max(1e-9, maxVal - minVal);
            // Blur mode recolors and returns the same mesh instance, letting colors blend across
            // faces. The other mode builds a new mesh with unshared vertices and one color per
            // face, taken from the average of its corner values.
            if (blur)
            {
                m.VertexColors.Clear();
                for (int i = 0; i < m.Vertices.Count; i++)
                    m.VertexColors.Add(ZElevationEngine.Sample(stops, (ValueAt(i) - minVal) / range));
                return m;
            }

            var flat = new Mesh();
            for (int i = 0; i < m.Faces.Count; i++)
            {
                var f = m.Faces[i];
                double a = ValueAt(f.A), b = ValueAt(f.B), c = ValueAt(f.C);
                double v = f.IsQuad ? (a + b + c + ValueAt(f.D)) / 4.0 : (a + b + c) / 3.0;
                var color = ZElevationEngine.Sample(stops, (v - minVal) / range);
                int ia = flat.Vertices.Add(m.Vertices[f.A]);
                int ib = flat.Vertices.Add(m.Vertices[f.B]);
                int ic = flat.Vertices.Add(m.Vertices[f.C]);
                flat.VertexColors.Add(color);
                flat.VertexColors.Add(color);
                flat.VertexColors.Add(color);
                if (f.IsQuad)
                {
                    int id = flat.Vertices.Add(m.Vertices[f.D]);
                    flat.VertexColors.Add(color);
                    flat.Faces.AddFace(ia, ib, ic, id);
                }
                else
                    flat.Faces.AddFace(ia, ib, ic);
            }
            flat.Normals.ComputeNormals();
            return flat;
        }
    }
}
