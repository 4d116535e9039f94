// Stand-in for RhinoCommon: Rhino.DocObjects.EarthAnchorPoint (where the model sits on the earth).
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public partial class EarthAnchorPoint
    {
        public EarthAnchorPoint() { }
        internal EarthAnchorPoint Copy() => (EarthAnchorPoint)MemberwiseClone();

        public double EarthBasepointLatitude { get; set; }
        public double EarthBasepointLongitude { get; set; }
        public double EarthBasepointElevation { get; set; }
        public Point3d ModelBasePoint { get; set; } = Point3d.Origin;
        public Vector3d ModelNorth { get; set; } = new Vector3d(0, 1, 0);
        public Vector3d ModelEast { get; set; } = new Vector3d(1, 0, 0);


        /// <summary>
        /// Model coordinates to earth coordinates (X longitude and Y latitude in degrees, Z elevation in metres), with the
        /// earth taken as locally flat at the anchor (radius for the anchor latitude between the WGS84 polar and equatorial radii).
        /// </summary>
        public Transform GetModelToEarthTransform(UnitSystem modelUnitSystem)
        {
            const double polar = 6356750.0, equatorial = 6378135.0;
            double lat = EarthBasepointLatitude * Math.PI / 180.0;
            double cx = Math.Cos(lat), sy = Math.Sin(lat) * (equatorial / polar);
            double radius = Math.Max(polar, Math.Min(equatorial, equatorial / Math.Sqrt(cx * cx + sy * sy)));
            double metersPerDegreeLat = radius * Math.PI / 180.0;
            double toMeters = RhinoMath.UnitScale(modelUnitSystem, UnitSystem.Meters);
            double ns = toMeters / metersPerDegreeLat;
            double ew = Math.Abs(Math.Cos(lat)) < 1e-12 ? ns : ns / Math.Cos(lat);

            // rows: east, north and up components of (P - base point), scaled to degrees or metres
            var e = ModelEast; e.Unitize();
            var n = ModelNorth; n.Unitize();
            var u = Vector3d.CrossProduct(e, n); u.Unitize();
            var b = new Vector3d(ModelBasePoint.X, ModelBasePoint.Y, ModelBasePoint.Z);
            var xf = Transform.Identity;
            void Row(int r, Vector3d axis, double k, double offset)
            {
                xf[r, 0] = k * axis.X; xf[r, 1] = k * axis.Y; xf[r, 2] = k * axis.Z;
                xf[r, 3] = offset - k * (axis * b);
            }
            Row(0, e, ew, EarthBasepointLongitude);
            Row(1, n, ns, EarthBasepointLatitude);
            Row(2, u, toMeters, EarthBasepointElevation);
            return xf;
        }
    }
}
