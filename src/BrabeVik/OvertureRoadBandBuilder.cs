using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace BrabeVik;

/// <summary>
/// Turns Overture transportation segments (WGS84 lon/lat polylines) into per-class
/// terrain-following road ribbons plus a draped centerline per segment, grouped by class.
/// </summary>
public static class ZOvertureRoadBandBuilder
{
    /// <summary>
    /// Each class key appears only once something has been added under it. FailedCenterlines holds
    /// one-point polylines for segments that collapsed to a single point after duplicates were
    /// removed.
    /// </summary>
    public readonly struct Result
    {
        public readonly Dictionary<string, List<Mesh>> BandsByClass;
        public readonly Dictionary<string, List<Curve>> CenterlinesByClass;
        public readonly List<Curve> FailedCenterlines;

        public Result(
            Dictionary<string, List<Mesh>> bandsByClass,
            Dictionary<string, List<Curve>> centerlinesByClass,
            List<Curve> failedCenterlines)
        {
            BandsByClass = bandsByClass;
            CenterlinesByClass = centerlinesByClass;
            FailedCenterlines = failedCenterlines;
        }
    }

    /// <summary>
    /// Segments with fewer than two distinct points get no centerline and no band. Segments with
    /// exactly one such point are reported in FailedCenterlines.
    /// </summary>
    public static Result Build(
        List<ZOvertureSegment> segments,
        EarthAnchorPoint eap,
        UnitSystem modelUnits,
        double tolerance,
        Mesh? terrainMesh = null)
    {
        var bandsByClass = new Dictionary<string, List<Mesh>>();
        var centerlinesByClass = new Dictionary<string, List<Curve>>();
        var failedCenterlines = new List<Curve>();

        Transform modelToEarth = eap.GetModelToEarthTransform(modelUnits);
        // Invert model-to-earth to convert WGS84 lon/lat into model XY.
        if (!modelToEarth.TryGetInverse(out Transform earthToModel))
        {
            // With no inverse, no point can be placed, so an empty result is returned instead of
            // throwing.
            return new Result(bandsByClass, centerlinesByClass, failedCenterlines);
        }

        // For example, a model in millimeters gives 1000, so a 6 m road has a half-width of 3000.
        double inModelUnits = RhinoMath.UnitScale(UnitSystem.Meters, modelUnits); // Road widths are in meters.

        // Top of the terrain, used as the start height of the draping rays.
        double terrainTop = terrainMesh != null ? terrainMesh.GetBoundingBox(true).Max.Z : 0.0;

        foreach (var seg in segments)
        {
            // Convert WGS84 lon/lat points into model XY
            var drapePts = new List<Point3d>(seg.Points.Count);
            // Points are stored as (lat, lon), but the point is built as X = lon, Y = lat. Keep
            // this order when touching either side.
            foreach (var (geoLat, geoLon) in seg.Points)
            {
                var pt = new Point3d(geoLon, geoLat, 0.0);
                drapePts.Add(earthToModel * pt);
            }

            // Eliminate zero-length or duplicate consecutive drape points
            for (int i = drapePts.Count - 1; i > 0; i--)
            {
                // The loop walks backward so that RemoveAt(i) doesn't shift points that are still
                // to be compared. The 1e-9 threshold is measured in model units, after the
                // transform.
                if (drapePts[i].DistanceTo(drapePts[i - 1]) < 1e-9)
                {
                    drapePts.RemoveAt(i);
                }
            }

            // Zero points are dropped silently. One point can't form a polyline or a strip, so it
            // is recorded as failed.
            if (drapePts.Count < 2)
            {
                if (drapePts.Count == 1)
                {
                    failedCenterlines.Add(new PolylineCurve(drapePts));
                }
                continue;
            }

            double widthMeters = ZRoadWidths.ForSegment(seg);
            // For example, an 8 m road in a millimeter model gives 8 * 1000 / 2 = 4000.
            double halfWidthModel = widthMeters * inModelUnits / 2.0;
            // A null or empty class is grouped under "unknown".
            string klass = string.IsNullOrEmpty(seg.Class) ? "unknown" : seg.Class;

            // Draped centerline polyline in model units
            var terrainPts = new Point3d[drapePts.Count];
            for (int i = 0; i < drapePts.Count; i++)
            {
                terrainPts[i] = new Point3d(drapePts[i].X, drapePts[i].Y, DrapeZ(drapePts[i], terrainMesh, terrainTop));
            }

            var centerline = new PolylineCurve(terrainPts);
            if (!centerlinesByClass.TryGetValue(klass, out var klassCenter))
            {
                centerlinesByClass[klass] = klassCenter = new List<Curve>();
            }
            klassCenter.Add(centerline);

            // Ribbon strip
            Mesh? stripMesh = BuildStripMesh(drapePts, halfWidthModel, terrainMesh, terrainTop);
            // The centerline has already been stored, so a segment can have a centerline but no
            // band.
            if (stripMesh != null)
            {
                if (!bandsByClass.TryGetValue(klass, out var klassBands))
                {
                    bandsByClass[klass] = klassBands = new List<Mesh>();
                }
                klassBands.Add(stripMesh);
            }
        }

        return new Result(bandsByClass, centerlinesByClass, failedCenterlines);
    }

    /// <summary>
    /// Strip mesh along a model-space polyline, built from perpendicular offset vertices
    /// that are each draped onto the terrain.
    /// </summary>
    private static Mesh? BuildStripMesh(List<Point3d> centerlinePts, double halfWidth, Mesh? terrainMesh, double terrainTop)
    {
        int n = centerlinePts.Count;
        if (n < 2) return null;

        var leftPts = new Point3d[n];
        var rightPts = new Point3d[n];

        // Interior vertices use the chord from the previous point to the next one, which blends
        // the directions of both adjoining segments. The two end vertices use their single
        // segment. The edge points are draped on their own, so the band follows the terrain across
        // its width.
        for (int i = 0; i < n; i++)
        {
            Vector3d tangent;
            if (i == 0)
            {
                tangent = centerlinePts[1] - centerlinePts[0];
            }
            else if (i == n - 1)
            {
                tangent = centerlinePts[n - 1] - centerlinePts[n - 2];
            }
            else
            {
                tangent = centerlinePts[i + 1] - centerlinePts[i - 1];
            }

            // Flattening the tangent keeps the offsets horizontal. If the path doubles back so
            // that the points on either side coincide, Unitize fails and the X axis is used
            // instead.
            tangent.Z = 0;
            if (!tangent.Unitize())
            {
                tangent = Vector3d.XAxis;
            }

            // Rotating the tangent +90° about Z gives the left-hand side.
            var normal = new Vector3d(-tangent.Y, tangent.X, 0);
            var center = centerlinePts[i];

            var leftPt = center + (normal * halfWidth);
            var rightPt = center - (normal * halfWidth);

            leftPts[i] = new Point3d(leftPt.X, leftPt.Y, DrapeZ(leftPt, terrainMesh, terrainTop));
            rightPts[i] = new Point3d(rightPt.X, rightPt.Y, DrapeZ(rightPt, terrainMesh, terrainTop));
        }

        // Mesh construction
        var mesh = new Mesh();
        for (int i = 0; i < n; i++)
        {
            mesh.Vertices.Add(leftPts[i]);
            mesh.Vertices.Add(rightPts[i]);
        }

        for (int i = 0; i < n - 1; i++)
        {
            int L1 = i * 2;
            int R1 = i * 2 + 1;
            int L2 = (i + 1) * 2;
            int R2 = (i + 1) * 2 + 1;
            // Vertex i's left point sits at index 2i and its right point at 2i + 1. For example, i
            // = 0 gives the quad 0, 1, 3, 2.
            mesh.Faces.AddFace(L1, R1, R2, L2);
        }

        mesh.Normals.ComputeNormals();
        mesh.Compact();
        return mesh.Faces.Count > 0 ? mesh : null;
    }

    /// <summary>
    /// Terrain height under a point, found by casting a vertical ray down from above the
    /// terrain's top. Returns 0 when there's no terrain or the ray misses it.
    /// </summary>
    private static double DrapeZ(Point3d xyPt, Mesh? terrainMesh, double terrainTop)
    {
        // The ray starts 1 unit above the terrain's bounding-box top. A miss also returns 0, so
        // points off the terrain edge sit at Z = 0.
        if (terrainMesh == null) return 0.0;
        // Start above the terrain top so the ray originates outside the terrain
        var sample = new Point3d(xyPt.X, xyPt.Y, terrainTop + 1.0);
        double t = Intersection.MeshRay(terrainMesh, new Ray3d(sample, -Vector3d.ZAxis));
        if (t >= 0)
        {
            // Because the ray direction is a unit vector, t is a distance, so the height is
            // terrainTop + 1 - t.
            return (sample + (-Vector3d.ZAxis * t)).Z;
        }
        return 0.0;
    }
}
