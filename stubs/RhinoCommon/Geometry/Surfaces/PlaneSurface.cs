// Stand-in for RhinoCommon: Rhino.Geometry.PlaneSurface (a rectangle of a plane; exact).
namespace Rhino.Geometry
{
    public class PlaneSurface : Surface
    {
        Plane _plane; Interval _x, _y;

        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents) { _plane = plane; _x = xExtents; _y = yExtents; }

        public override Interval Domain(int direction) => direction == 0 ? _x : _y;
        public override Point3d PointAt(double u, double v) => _plane.PointAt(u, v);
        public override Vector3d NormalAt(double u, double v) => _plane.ZAxis;

        public override bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            _plane.ClosestParameter(testPoint, out u, out v);
            u = Math.Max(_x.Min, Math.Min(_x.Max, u));
            v = Math.Max(_y.Min, Math.Min(_y.Max, v));
            return true;
        }

        public override bool TryGetPlane(out Plane plane, double tolerance) { plane = _plane; return true; }
        internal override int GridCount(int direction) => 1;

        public override Curve IsoCurve(int direction, double constantParameter) =>
            direction == 0 ? new LineCurve(PointAt(_x.T0, constantParameter), PointAt(_x.T1, constantParameter))
                           : new LineCurve(PointAt(constantParameter, _y.T0), PointAt(constantParameter, _y.T1));

        /// <summary>One rectangular face.</summary>
        public override Brep ToBrep()
        {
            var loop = new List<Point3d> { PointAt(_x.T0, _y.T0), PointAt(_x.T1, _y.T0), PointAt(_x.T1, _y.T1), PointAt(_x.T0, _y.T1) };
            if (Poly.Newell(loop).Length <= 0) return null;
            var b = new Brep();
            b.AddFace(new BrepFace(new List<List<Point3d>> { loop }, _plane.ZAxis, _plane));
            return b;
        }

        public override NurbsSurface ToNurbsSurface() => Rebuild(1, 1, 2, 2);

        protected override GeometryBase DuplicateShallowCore() => new PlaneSurface(_plane, _x, _y);
        protected override bool TransformCore(Transform xform)
        {
            // keep a rectangle: transform the frame (non-uniform scales rescale the extents along the axes)
            var o = xform * _plane.Origin; var px = xform * (_plane.Origin + _plane.XAxis); var py = xform * (_plane.Origin + _plane.YAxis);
            var ax = px - o; var ay = py - o;
            double sx = ax.Length, sy = ay.Length;
            if (sx <= 0 || sy <= 0) return false;
            var np = new Plane(o, ax, ay);
            _x = new Interval(_x.T0 * sx, _x.T1 * sx); _y = new Interval(_y.T0 * sy, _y.T1 * sy);
            _plane = np;
            return true;
        }
        protected override BoundingBox BoundingBoxCore() => new BoundingBox(new[] { PointAt(_x.T0, _y.T0), PointAt(_x.T1, _y.T0), PointAt(_x.T1, _y.T1), PointAt(_x.T0, _y.T1) });
    }
}
