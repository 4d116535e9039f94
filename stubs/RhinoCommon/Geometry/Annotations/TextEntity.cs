// Stand-in for RhinoCommon: Rhino.Geometry.TextEntity and the text enums (text kept as plain text on a plane).
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    [Flags]
    public enum TextJustification
    {
        None = 0, Left = 1, Center = 2, Right = 4, Bottom = 65536, Middle = 131072, Top = 262144,
        BottomLeft = Bottom | Left, BottomCenter = Bottom | Center, BottomRight = Bottom | Right,
        MiddleLeft = Middle | Left, MiddleCenter = Middle | Center, MiddleRight = Middle | Right,
        TopLeft = Top | Left, TopCenter = Top | Center, TopRight = Top | Right
    }

    public enum TextOrientation { InPlane = 0, InView = 1 }

    /// <summary>
    /// A text object: plain text on a plane at a height. Its extent is estimated (each character 0.6 × height wide,
    /// lines 1.6 × height apart) and placed on the plane by the justification.
    /// </summary>
    public class TextEntity : AnnotationBase
    {
        public TextEntity() { }

        /// <summary>A text on the plane (turned by rotationRadians about its normal) with the style's height and font.</summary>
        public static TextEntity Create(string text, Plane plane, DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians)
        {
            var p = plane;
            if (rotationRadians != 0) p.Rotate(rotationRadians, p.ZAxis);
            var te = new TextEntity
            {
                PlainText = text ?? "",
                Plane = p,
                TextHeight = style?.TextHeight ?? 1.0,
                Font = style?.Font ?? new Font("Arial"),
                DimensionStyleId = style?.Id ?? Guid.Empty,
            };
            return te;
        }

        public TextJustification Justification { get; set; } = TextJustification.None;
        public TextOrientation TextOrientation { get; set; } = TextOrientation.InPlane;
        internal Font Font { get; set; } = new Font("Arial");

        public override bool IsValid => Plane.IsValid && TextHeight > 0;

        /// <summary>Plane-space rectangle of the text: x0, x1, y0, y1.</summary>
        internal (double x0, double x1, double y0, double y1) Extent()
        {
            var lines = (PlainText ?? "").Replace("\r\n", "\n").Split('\n');
            double h = TextHeight;
            double w = lines.Max(l => l.Length) * 0.6 * h;
            double ht = h + (lines.Length - 1) * 1.6 * h;
            double x0 = (Justification & TextJustification.Right) != 0 ? -w : (Justification & TextJustification.Center) != 0 ? -w / 2 : 0;
            double y0 = (Justification & TextJustification.Top) != 0 ? -ht : (Justification & TextJustification.Middle) != 0 ? -ht / 2 : 0;
            return (x0, x0 + w, y0, y0 + ht);
        }

        /// <summary>The four corners of the text's rectangle in world space.</summary>
        internal Point3d[] GetTextCorners()
        {
            var (x0, x1, y0, y1) = Extent();
            var pl = Plane;
            return new[] { pl.PointAt(x0, y0), pl.PointAt(x1, y0), pl.PointAt(x1, y1), pl.PointAt(x0, y1) };
        }

        protected override GeometryBase DuplicateShallowCore() => (TextEntity)MemberwiseClone();

        /// <summary>Moves the plane; a scaling transform scales the height.</summary>
        protected override bool TransformCore(Transform xform)
        {
            if (!TransformPlane(xform, out double s)) return false;
            TextHeight *= s;
            return true;
        }

        protected override BoundingBox BoundingBoxCore() => new BoundingBox(GetTextCorners());

        public override string ToString() => PlainText;
    }

    /// <summary>A text dot: a label at a point, drawn at a fixed screen size.</summary>
    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text ?? ""; Point = location; }

        public string Text { get; set; }
        public Point3d Point { get; set; }
        public int FontHeight { get; set; } = 14;

        public override ObjectType ObjectType => ObjectType.TextDot;
        public override bool IsValid => Point.IsValid;
        protected override GeometryBase DuplicateShallowCore() => (TextDot)MemberwiseClone();
        protected override bool TransformCore(Transform xform) { Point = xform * Point; return true; }
        protected override BoundingBox BoundingBoxCore() => new BoundingBox(Point, Point);
        public override string ToString() => Text;
    }

    /// <summary>A point object's geometry.</summary>
    public class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; set; }

        public override ObjectType ObjectType => ObjectType.Point;
        public override bool IsValid => Location.IsValid;
        protected override GeometryBase DuplicateShallowCore() => new Point(Location);
        protected override bool TransformCore(Transform xform) { Location = xform * Location; return true; }
        protected override BoundingBox BoundingBoxCore() => new BoundingBox(Location, Location);
    }
}
