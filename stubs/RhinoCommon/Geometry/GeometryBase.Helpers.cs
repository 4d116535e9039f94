// Stand-in for RhinoCommon: Rhino.Geometry.GeometryBase helpers (translate, boxes in plane coordinates).
namespace Rhino.Geometry
{
    public abstract partial class GeometryBase
    {
        public bool Translate(Vector3d translationVector) => Transform(Rhino.Geometry.Transform.Translation(translationVector));

        /// <summary>Tight box of the geometry in the plane's coordinates.</summary>
        public BoundingBox GetBoundingBox(Plane plane)
        {
            if (!plane.IsValid) return BoundingBox.Empty;
            return GetBoundingBox(Rhino.Geometry.Transform.PlaneToPlane(plane, Plane.WorldXY));
        }

        /// <summary>Box in plane coordinates; worldBox is the same box placed on the plane.</summary>
        public BoundingBox GetBoundingBox(Plane plane, out Box worldBox)
        {
            var bb = GetBoundingBox(plane);
            worldBox = bb.IsValid ? new Box(plane, new Interval(bb.Min.X, bb.Max.X), new Interval(bb.Min.Y, bb.Max.Y), new Interval(bb.Min.Z, bb.Max.Z)) : new Box(Plane.Unset, Interval.Unset, Interval.Unset, Interval.Unset);
            return bb;
        }
    }
}
