/*
 * Renders a window preview in Rhino viewports from four Brep lists that callers assign or fill.
 * CalculateBoundingBox adds every non-null brep so the preview is included in the view's clipping
 * extents. PostDrawObjects draws frame, sash and muntins opaque through DrawNormal, then draws the
 * glass. The glass uses cached meshes reduced to the faces returned for the current camera
 * direction, followed by the glass wires. Null entries are skipped in each loop over the lists.
 */
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>
    /// Draws the previewed window: frame, sash and muntins shaded with their wires, glass
    /// translucent with its own wire color. Pure visualization, nothing is added to the model.
    /// </summary>
    internal class ZWindowConduit : DisplayConduit
    {
        public List<Brep> Frame { get; set; } = new List<Brep>();
        public List<Brep> Sash { get; set; } = new List<Brep>();
        public List<Brep> Glass { get; set; } = new List<Brep>();
        public List<Brep> Muntins { get; set; } = new List<Brep>();

        /// <summary>
        /// The glass material is read once, when the type initialises, and is shared by every
        /// instance.
        /// </summary>
        private static readonly DisplayMaterial GlassMat = ZMaterials.Glass;
        private static readonly Color GlassWire = Color.FromArgb(90, 120, 145);

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            foreach (var b in Frame) if (b is not null) e.IncludeBoundingBox(b.GetBoundingBox(false));
            foreach (var b in Sash) if (b is not null) e.IncludeBoundingBox(b.GetBoundingBox(false));
            foreach (var b in Glass) if (b is not null) e.IncludeBoundingBox(b.GetBoundingBox(false));
            foreach (var b in Muntins) if (b is not null) e.IncludeBoundingBox(b.GetBoundingBox(false));
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // Opaque parts are drawn before the glass, so the translucent glass shading blends
            // over geometry that is already on screen.
            foreach (var b in Frame) DrawNormal(e, b);
            foreach (var b in Sash) DrawNormal(e, b);
            foreach (var b in Muntins) DrawNormal(e, b);

            // Translucent glass, facing-camera faces only.
            var cameraDir = e.Display.Viewport.CameraDirection;
            // Meshes come from ZPreviewMesh's cache, and a mesh for which FrontFaces returns null
            // is simply not shaded for this frame.
            foreach (var gm in ZPreviewMesh.CachedMeshes(Glass))
            {
                var front = ZPreviewMesh.FrontFaces(gm, cameraDir);
                if (front != null) e.Display.DrawMeshShaded(front, GlassMat);
            }
            foreach (var b in Glass)
                if (b is not null) e.Display.DrawBrepWires(b, GlassWire, -1);
        }

        private static void DrawNormal(DrawEventArgs e, Brep b)
        {
            if (b is null) return;
            // Shaded brep drawing uses the brep's render mesh, so one is prepared before drawing.
            ZPreviewMesh.EnsureRenderMesh(b);
            e.Display.DrawBrepShaded(b, ZMaterials.Frame);
            e.Display.DrawBrepWires(b, ZMaterials.FrameWire, -1);
        }
    }
}
