/*
 * Shared colors and display materials for the tool's object kinds, and most kinds pair a shaded
 * material with a separate wire color. Each value is a single static instance, so changing a
 * property such as Shine on one changes it for every use.
 */
using System.Drawing;
using Rhino.Display;

namespace BrabeVik
{
    /// <summary>Per-object display materials. Viewport shows the RGB; shine drives reflections in Rendered mode.</summary>
    public static class ZMaterials
    {
        public static readonly Color GlassColor = Color.FromArgb(150, 190, 220);
        /// <summary>
        /// The second constructor argument sets transparency, so glass draws partly see-through
        /// while the other materials stay opaque.
        /// </summary>
        public static readonly DisplayMaterial Glass = new DisplayMaterial(GlassColor, 0.65) { Shine = 0.0 };

        public static readonly Color MetalColor = Color.FromArgb(152, 155, 160);
        public static readonly DisplayMaterial Metal = new DisplayMaterial(MetalColor) { Shine = 128.0 };

        public static readonly Color StructuralColor = Color.FromArgb(200, 197, 190);
        public static readonly DisplayMaterial Structural = new DisplayMaterial(StructuralColor) { Shine = 0.0 };
        public static readonly Color StructuralWire = Color.FromArgb(130, 127, 120);

        public static readonly Color FrameColor = Color.FromArgb(70, 70, 75);
        public static readonly DisplayMaterial Frame = new DisplayMaterial(FrameColor) { Shine = 0.0 };
        public static readonly Color FrameWire = Color.FromArgb(40, 40, 44);

        public static readonly Color WoodColor = Color.FromArgb(150, 105, 65);
        public static readonly DisplayMaterial Wood = new DisplayMaterial(WoodColor) { Shine = 20.0 };
        public static readonly Color WoodWire = Color.FromArgb(90, 60, 35);
    }
}
