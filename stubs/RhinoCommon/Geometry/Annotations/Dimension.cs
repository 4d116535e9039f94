// Stand-in for RhinoCommon: Rhino.Geometry.AnnotationBase, Dimension and AngularDimension.
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    /// <summary>Base of texts and dimensions: a plane, a style and the text shown.</summary>
    public abstract class AnnotationBase : GeometryBase
    {
        public Plane Plane { get; set; } = Plane.WorldXY;
        public Guid DimensionStyleId { get; set; }
        public string PlainText { get; set; } = "";
        public double TextHeight { get; set; } = 1.0;
        public override ObjectType ObjectType => ObjectType.Annotation;
        public override bool IsValid => Plane.IsValid;

        /// <summary>Moves the plane; subclasses keep their points in plane coordinates.</summary>
        protected bool TransformPlane(Transform xform, out double scale)
        {
            scale = 1;
            var pl = Plane;
            var o = xform * pl.Origin;
            var x = xform * (pl.Origin + pl.XAxis) - o;
            var y = xform * (pl.Origin + pl.YAxis) - o;
            if (x.Length <= 0 || y.Length <= 0) return false;
            scale = x.Length;
            Plane = new Plane(o, x, y);
            return true;
        }
    }

    public abstract class Dimension : AnnotationBase
    {
        public bool UseDefaultTextPoint { get; set; } = true;
        /// <summary>Where the text sits, in plane coordinates.</summary>
        public Point2d TextPosition { get; set; }
    }

    /// <summary>An angle dimension on an arc: the arc's plane with its centre at the origin; points kept in plane coordinates.</summary>
    public class AngularDimension : Dimension
    {
        /// <summary>Dimension of the arc's angle; the dimension line runs offset beyond the arc's radius.</summary>
        public AngularDimension(Arc arc, double offset)
        {
            Plane = arc.Plane;
            double r = arc.Radius;
            double a0 = arc.AngleDomain.T0, a1 = arc.AngleDomain.T1, am = (a0 + a1) / 2;
            DefPoint1 = new Point2d(r * Math.Cos(a0), r * Math.Sin(a0));
            DefPoint2 = new Point2d(r * Math.Cos(a1), r * Math.Sin(a1));
            DimlinePoint = new Point2d((r + offset) * Math.Cos(am), (r + offset) * Math.Sin(am));
            TextPosition = DimlinePoint;
            AngleRadians = arc.Angle;
        }

        internal Point2d CenterPoint => new Point2d(0, 0);
        internal Point2d DefPoint1 { get; private set; }
        internal Point2d DefPoint2 { get; private set; }
        internal Point2d DimlinePoint { get; private set; }
        internal double AngleRadians { get; private set; }

        protected override GeometryBase DuplicateShallowCore() => (AngularDimension)MemberwiseClone();
        protected override bool TransformCore(Transform xform)
        {
            if (!TransformPlane(xform, out double s)) return false;
            Point2d Sc(Point2d p) => new Point2d(p.X * s, p.Y * s);
            DefPoint1 = Sc(DefPoint1); DefPoint2 = Sc(DefPoint2); DimlinePoint = Sc(DimlinePoint); TextPosition = Sc(TextPosition);
            TextHeight *= s;
            return true;
        }

        protected override BoundingBox BoundingBoxCore()
        {
            var pl = Plane;
            var pts = new[] { CenterPoint, DefPoint1, DefPoint2, DimlinePoint, TextPosition }.Select(p => pl.PointAt(p.X, p.Y));
            return new BoundingBox(pts);
        }
    }
}
