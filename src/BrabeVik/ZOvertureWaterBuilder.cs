using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik;

/// <summary>
/// Fetched <see cref="ZOvertureWaterFeature"/>s -> Rhino geometry. Waterways become closed planar bands built
/// from offsets on both sides of the centerline, with a fixed width per <c>subtype</c> (<see cref="ZWaterwayWidths"/>).
/// A failed offset, join or surface falls back to the plain centerline (<c>WaterwayFailedCenterlines</c>).
/// Closed water polygons become planar breps (<c>WaterBodies</c>).
///
/// Pure core/utility layer (no UI): one inverse-transform per fetch (not per point), ribbon assembly, geometry result.
/// </summary>
public static class ZOvertureWaterBuilder
{
    public readonly struct Result
    {
        /// <summary>Closed planar band breps, one set per waterway.</summary>
        public readonly List<Brep> WaterwayBands;
        /// <summary>Waterway centerlines whose band could not be built.</summary>
        public readonly List<Curve> WaterwayFailedCenterlines;
        /// <summary>Planar breps of closed water polygons.</summary>
        public readonly List<Brep> WaterBodies;

        public Result(List<Brep> waterwayBands, List<Curve> waterwayFailedCenterlines, List<Brep> waterBodies)
        {
            WaterwayBands = waterwayBands;
            WaterwayFailedCenterlines = waterwayFailedCenterlines;
            WaterBodies = waterBodies;
        }
    }

    public static Result Build(
        List<ZOvertureWaterFeature> features, EarthAnchorPoint eap, UnitSystem modelUnits, double tolerance)
    {
        List<Brep> bands = new();
        List<Curve> failed = new();
        List<Brep> water = new();

        // The earth transform is built in the model's units. If it cannot be inverted, all three
        // result lists come back empty.
        Transform modelToEarth = eap.GetModelToEarthTransform(modelUnits);
        // One inverse for the whole fetch instead of one per point.
        if (!modelToEarth.TryGetInverse(out Transform earthToModel))
            return new Result(bands, failed, water);

        // Waterway widths are metres; model units vary.
        double metresToModel = RhinoMath.UnitScale(UnitSystem.Meters, modelUnits);

        foreach (ZOvertureWaterFeature f in features)
        {
            List<Point3d> pts = new(f.Points.Count);
            foreach ((double lat, double lon) in f.Points)
            {
                // earth coords are lat/lon degrees: x=lon, y=lat.
                Point3d p = new(lon, lat, 0);
                pts.Add(earthToModel * p);
            }
            // Fewer than two points can form neither a line nor an area, so such features are
            // dropped rather than listed as failed.
            if (pts.Count < 2)
                continue;

            if (f.IsLinear)
            {
                PolylineCurve centerline = new(pts);
                // Fixed real-world width per subtype, see ZWaterwayWidths.
                double halfModelWidth = ZWaterwayWidths.ForSubtype(f.Subtype) * metresToModel / 2d;
                // Equal distances on opposite sides give the band. For example, a 10 m subtype
                // width in a millimetre model offsets 5000 each way.
                Curve[]? left = centerline.Offset(
                    Plane.WorldXY, halfModelWidth, tolerance, CurveOffsetCornerStyle.Round);
                Curve[]? right = centerline.Offset(
                    Plane.WorldXY, -halfModelWidth, tolerance, CurveOffsetCornerStyle.Round);
                if (left is null || right is null || left.Length == 0 || right.Length == 0)
                {
                    failed.Add(centerline); // no valid band: keep the plain centerline
                    continue;
                }
                // Only the first piece of each offset is used, and any further pieces are ignored.
                Curve l = left[0];
                Curve r = right[0];
                // Reversing one side lets the loop run l, end cap, r, start cap, head to tail.
                r.Reverse();
                LineCurve cap1 = new(l.PointAtEnd, r.PointAtStart);
                LineCurve cap2 = new(r.PointAtEnd, l.PointAtStart);
                Curve[]? joined = Curve.JoinCurves(new Curve[] { l, cap1, r, cap2 }, tolerance, true);
                // Only the first joined curve is used, and it must be closed to become a planar
                // region.
                if (joined is null || joined.Length == 0 || !joined[0].IsClosed)
                {
                    failed.Add(centerline);
                    continue;
                }
                Brep[]? breps = Brep.CreatePlanarBreps(joined[0], tolerance);
                if (breps is null || breps.Length == 0)
                    failed.Add(centerline);
                else
                    bands.AddRange(breps);
            }
            else
            {
                // The ring is closed unless the first and last points already coincide within 1e-6
                // model units.
                if (pts[0].DistanceTo(pts[^1]) > 1e-6)
                    pts.Add(pts[0]);
                Polyline boundary = new(pts);
                // A triangle needs at least four points, with the first equal to the last.
                if (!boundary.IsClosed || boundary.Count < 4)
                    continue;
                Brep[]? bodies = Brep.CreatePlanarBreps(boundary.ToPolylineCurve(), tolerance);
                // Unlike waterways, a polygon that yields no brep is dropped without a fallback.
                if (bodies is not null)
                    water.AddRange(bodies);
            }
        }
        return new Result(bands, failed, water);
    }
}
