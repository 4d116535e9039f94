// Stand-in for RhinoCommon: Rhino.Display.DisplayMaterial and Rhino.Display.Text3d (values handed to the pipeline).
using Rhino.Geometry;

namespace Rhino.Display
{
    public class DisplayMaterial
    {
        public DisplayMaterial(System.Drawing.Color diffuse) : this(diffuse, 0) { }
        public DisplayMaterial(System.Drawing.Color diffuse, double transparency) { Diffuse = diffuse; Transparency = transparency; }
        public DisplayMaterial(Rhino.DocObjects.Material material)
        {
            Diffuse = material.DiffuseColor; Specular = material.SpecularColor; Emission = material.EmissionColor;
            Shine = material.Shine; Transparency = material.Transparency;
        }

        public System.Drawing.Color Diffuse { get; set; }
        public System.Drawing.Color Specular { get; set; } = System.Drawing.Color.White;
        public System.Drawing.Color Emission { get; set; } = System.Drawing.Color.Black;
        /// <summary>0 (opaque) .. 1 (clear).</summary>
        public double Transparency { get; set; }
        /// <summary>0 .. 255 (Phong exponent, as Rhino's MaxShine).</summary>
        public double Shine { get; set; }
    }

    public class Text3d : IDisposable
    {
        public Text3d(string text, Plane plane, double height) { Text = text; TextPlane = plane; Height = height; }

        public string Text { get; set; }
        public Plane TextPlane { get; set; }
        public double Height { get; set; }

        /// <summary>
        /// Dispose does nothing in this stub, unlike RhinoCommon, where it frees the native text
        /// object.
        /// </summary>
        public void Dispose() { }
    }
}
