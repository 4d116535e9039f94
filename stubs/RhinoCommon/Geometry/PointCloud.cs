// Stand-in for RhinoCommon: Rhino.Geometry.PointCloud (a plain list of points).
namespace Rhino.Geometry
{
    public class PointCloud : GeometryBase
    {
        readonly List<Point3d> _points = new List<Point3d>();

        public PointCloud(IEnumerable<Point3d> points) { _points.AddRange(points); }

        public override Rhino.DocObjects.ObjectType ObjectType => Rhino.DocObjects.ObjectType.PointSet;
        protected override GeometryBase DuplicateShallowCore() => new PointCloud(_points);
        protected override bool TransformCore(Transform xform)
        {
            for (int i = 0; i < _points.Count; i++) _points[i] = xform * _points[i];
            return true;
        }
        protected override BoundingBox BoundingBoxCore() => new BoundingBox(_points);
    }
}
