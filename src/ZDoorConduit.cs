/*
 * Draws a live door preview from four caller-filled lists of breps: frame, panel, handle and
 * glass. CalculateBoundingBox widens the view's bounds to every non-null brep so the preview is
 * not clipped. PostDrawObjects draws the opaque parts first, each shaded with a material and
 * outlined in a matching wire color. It then draws the glass last, as meshes reduced to the faces
 * turned toward the camera, followed by the glass edges.
 */
using System.Collections.Generic;
using Rhino.Display;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>Podgląd drzwi: rama, skrzydło, szkło i klamka.</summary>
    class ZDoorConduit : DisplayConduit
    {
        /// <summary>
        /// Read once when the class is first used, so every instance shares the same glass
        /// material.
        /// </summary>
        static readonly Rhino.Display.DisplayMaterial GlassMat = ZMaterials.Glass;
        static readonly System.Drawing.Color GlassWire = System.Drawing.Color.FromArgb(90, 120, 145);

        public List<Brep> Frame { get; set; } = new();
        public List<Brep> Panel { get; set; } = new();
        public List<Brep> Glass { get; set; } = new();
        public List<Brep> Handle { get; set; } = new();

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            foreach (Brep b in Frame) if (b != null) e.IncludeBoundingBox(b.GetBoundingBox(false));
            foreach (Brep b in Panel) if (b != null) e.IncludeBoundingBox(b.GetBoundingBox(false));
            foreach (Brep b in Glass) if (b != null) e.IncludeBoundingBox(b.GetBoundingBox(false));
            foreach (Brep b in Handle) if (b != null) e.IncludeBoundingBox(b.GetBoundingBox(false));
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            foreach (Brep b in Frame) DrawWithMaterial(e, b, ZMaterials.Frame, ZMaterials.FrameWire);
            foreach (Brep b in Panel) DrawWithMaterial(e, b, ZMaterials.Wood, ZMaterials.WoodWire);
            foreach (Brep b in Handle) DrawWithMaterial(e, b, ZMaterials.Metal, ZMaterials.MetalColor);

            Vector3d viewDir = e.Display.Viewport.CameraDirection;
            // Glass is drawn after the opaque parts, and only the faces turned toward the camera
            // direction are shaded. A null result means no face qualified, and that mesh is
            // skipped.
            foreach (Mesh m in ZPreviewMesh.CachedMeshes(Glass))
            {
                Mesh? front = ZPreviewMesh.FrontFaces(m, viewDir);
                if (front != null) e.Display.DrawMeshShaded(front, GlassMat);
            }
            foreach (Brep b in Glass) if (b != null) e.Display.DrawBrepWires(b, GlassWire);
        }

        static void DrawWithMaterial(DrawEventArgs e, Brep b, Rhino.Display.DisplayMaterial mat, System.Drawing.Color wire)
        {
            if (b == null) return;
            // Called before the shaded draw so the brep has a render mesh to draw.
            ZPreviewMesh.EnsureRenderMesh(b);
            e.Display.DrawBrepShaded(b, mat);
            e.Display.DrawBrepWires(b, wire);
        }
    }
}
