// Stand-in for RhinoCommon: Rhino.DocObjects.HatchPattern, Linetype and Material (table entries).
using System.Drawing;

namespace Rhino.DocObjects
{
    internal enum HatchPatternFillType { Solid = 0, Lines = 1, Gradient = 2 }

    /// <summary>A hatch pattern: solid, or families of parallel lines (angle in degrees, spacing).</summary>
    public class HatchPattern
    {
        public HatchPattern() { }
        internal HatchPattern Copy() { var c = (HatchPattern)MemberwiseClone(); c.Lines = new List<(double, double)>(Lines); return c; }

        public string Name { get; set; } = "";
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public bool IsDeleted { get; internal set; }
        internal HatchPatternFillType FillType { get; set; } = HatchPatternFillType.Solid;
        internal List<(double angleDegrees, double spacing)> Lines { get; set; } = new List<(double, double)>();

        static HatchPattern Make(string name, params (double, double)[] lines)
            => new HatchPattern { Name = name, FillType = lines.Length == 0 ? HatchPatternFillType.Solid : HatchPatternFillType.Lines, Lines = lines.ToList() };

        /// <summary>Rhino's standard patterns (new objects each time).</summary>
        public static class Defaults
        {
            public static HatchPattern Solid => Make("Solid");
            public static HatchPattern Hatch1 => Make("Hatch1", (45, 0.125));
        }

        public override string ToString() => Name;
    }

    /// <summary>A linetype: a repeating pattern of dash (positive) and gap (negative) lengths; empty means continuous.</summary>
    public class Linetype
    {
        /// <summary>
        /// Only this assembly can create a Linetype here. RhinoCommon's Linetype has a public
        /// constructor.
        /// </summary>
        internal Linetype() { }
        internal Linetype Copy() { var c = (Linetype)MemberwiseClone(); c.Segments = new List<double>(Segments); return c; }

        public string Name { get; set; } = "";
        public int Index { get; internal set; } = -1;
        public bool IsDeleted { get; internal set; }
        internal List<double> Segments { get; set; } = new List<double>();
        public override string ToString() => Name;
    }

    /// <summary>A render material (the colours and finish the display and renderers use).</summary>
    public class Material
    {
        public Material() { }

        public static Material DefaultMaterial => new Material { Name = "Default", DiffuseColor = Color.FromArgb(255, 255, 255) };

        public string Name { get; set; } = "";
        public Color DiffuseColor { get; set; } = Color.FromArgb(255, 255, 255);
        public Color EmissionColor { get; set; } = Color.Black;
        public Color SpecularColor { get; set; } = Color.White;
        public double Shine { get; set; }
        public double Transparency { get; set; }
        public override string ToString() => Name;
    }
}
