// Stand-in for RhinoCommon: Rhino.DocObjects.DimensionStyle and Rhino.DocObjects.Font.
namespace Rhino.DocObjects
{
    /// <summary>
    /// Imitates Rhino's Font and DimensionStyle. The Font constructor ignores its underlined and
    /// strikethrough arguments, which RhinoCommon keeps as the Underlined and Strikeout properties,
    /// and DimensionStyle has only a few of the real style's settings.
    /// </summary>
    public class Font
    {
        public enum FontWeight { Unset = 0, Thin = 1, Ultralight = 2, Light = 3, Normal = 4, Medium = 5, Semibold = 6, Bold = 7, Ultrabold = 8, Heavy = 9 }
        public enum FontStyle { Unset = 0, Upright = 1, Italic = 2, Oblique = 3 }

        public Font(string familyName, FontWeight weight, FontStyle style, bool underlined, bool strikethrough)
        {
            FamilyName = string.IsNullOrEmpty(familyName) ? "Arial" : familyName;
            Weight = weight; Style = style;
        }
        internal Font(string familyName) : this(familyName, FontWeight.Normal, FontStyle.Upright, false, false) { }

        public string FamilyName { get; }
        public FontWeight Weight { get; }
        public FontStyle Style { get; }
        public override string ToString() => FamilyName;
    }

    /// <summary>An annotation style. Styles read from the document's table are copies: changes take effect through DimStyleTable.Modify.</summary>
    public class DimensionStyle
    {
        public enum ArrowType { None = 0, UserBlock = 1, SolidTriangle = 2, Dot = 3, Tick = 4, ShortTriangle = 5, OpenArrow = 6, Rectangle = 7, LongTriangle = 8, LongerTriangle = 9 }
        public enum AngleDisplayFormat { DecimalDegrees = 0, DegMinSec = 1, Radians = 2, Grads = 3 }
        public enum LengthDisplay { ModelUnits = 0, InchesFractional = 1, FeetAndInches = 2, Millmeters = 3, Centimeters = 4, Meters = 5, Kilometers = 6, InchesDecimal = 7, FeetDecimal = 8, Miles = 9 }

        public DimensionStyle() { }
        internal DimensionStyle Copy() => (DimensionStyle)MemberwiseClone();

        public string Name { get; set; } = "";
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public bool IsDeleted { get; internal set; }
        public Font Font { get; set; } = new Font("Arial");
        public double TextHeight { get; set; } = 1.0;
        public double ArrowLength { get; set; } = 1.0;
        public ArrowType ArrowType1 { get; set; } = ArrowType.SolidTriangle;
        public ArrowType ArrowType2 { get; set; } = ArrowType.SolidTriangle;
        public int AngleResolution { get; set; } = 2;
        public AngleDisplayFormat AngleFormat { get; set; } = AngleDisplayFormat.DecimalDegrees;

        public override string ToString() => Name;
    }
}
