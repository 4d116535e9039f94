/*
 * Previews a curtain wall in Rhino's viewport from six Brep lists that the caller fills, without
 * adding anything to the model. The bounding box covers all six lists, so none of the parts is
 * clipped from the view. After the model's objects are drawn, mullions, transoms and caps are
 * shaded with the frame material and frame wire, and silicone with a flat near-black material.
 * Vision and spandrel glass come last, each drawn from its cached meshes cut down to the faces
 * toward the camera and then outlined in one blue-grey wire. Null Breps are skipped in the
 * bounding box, the shaded parts and the glass wires.
 */
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>
    /// Draws the previewed curtain wall: mullions, transoms and caps shaded with their wires,
    /// silicone dark, vision and spandrel glass translucent with their own wire colors.
    /// Pure visualization, nothing is added to the model.
    /// </summary>
    internal class ZCurtainWallConduit : DisplayConduit
    {
        public List<Brep> Mullions { get; set; } = new List<Brep>();
        public List<Brep> Transoms { get; set; } = new List<Brep>();
        public List<Brep> Glass { get; set; } = new List<Brep>();
        public List<Brep> SpandrelGlass { get; set; } = new List<Brep>();
        public List<Brep> Silicone { get; set; } = new List<Brep>();
        public List<Brep> Caps { get; set; } = new List<Brep>();

        private static readonly DisplayMaterial GlassMat = ZMaterials.Glass;
        /// <summary>
        /// Spandrel glass shares the vision glass color but uses its own 0.35 transparency and no
        /// shine.
        /// </summary>
        private static readonly DisplayMaterial SpandrelMat = new DisplayMaterial(ZMaterials.GlassColor, 0.35) { Shine = 0.0 };
        private static readonly DisplayMaterial SiliconeMat = new DisplayMaterial(Color.FromArgb(20, 20, 20)) { Shine = 0.0 };
        private static readonly Color GlassWire = Color.FromArgb(90, 120, 145);

        /// <summary>
        /// All reads the properties each time it runs, so lists swapped in through the setters are
        /// still included.
        /// </summary>
        private IEnumerable<List<Brep>> All()
        {
            yield return Mullions; yield return Transoms; yield return Glass;
            yield return SpandrelGlass; yield return Silicone; yield return Caps;
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            foreach (var list in All())
                foreach (var b in list) if (b is not null) e.IncludeBoundingBox(b.GetBoundingBox(false));
        }

        /// <summary>
        /// The glass is drawn after every opaque part, so the translucent panes blend over frames
        /// that are already on screen.
        /// </summary>
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            foreach (var b in Mullions) DrawShaded(e, b, ZMaterials.Frame, ZMaterials.FrameWire);
            foreach (var b in Transoms) DrawShaded(e, b, ZMaterials.Frame, ZMaterials.FrameWire);
            foreach (var b in Caps) DrawShaded(e, b, ZMaterials.Frame, ZMaterials.FrameWire);
            foreach (var b in Silicone) DrawShaded(e, b, SiliconeMat, ZMaterials.FrameWire);

            // Translucent glass, facing-camera faces only.
            var view = e.Display.Viewport.CameraDirection;
            DrawGlass(e, Glass, GlassMat, view);
            DrawGlass(e, SpandrelGlass, SpandrelMat, view);
        }

        /// <summary>
        /// Shaded fill comes only from the front-facing part of each cached mesh, while the wires
        /// are drawn from every non-null Brep.
        /// </summary>
        private static void DrawGlass(DrawEventArgs e, List<Brep> glass, DisplayMaterial mat, Vector3d view)
        {
            foreach (var gm in ZPreviewMesh.CachedMeshes(glass))
            {
                var front = ZPreviewMesh.FrontFaces(gm, view);
                if (front != null) e.Display.DrawMeshShaded(front, mat);
            }
            foreach (var b in glass)
                if (b is not null) e.Display.DrawBrepWires(b, GlassWire, -1);
        }

        private static void DrawShaded(DrawEventArgs e, Brep b, DisplayMaterial mat, Color wire)
        {
            if (b is null) return;
            ZPreviewMesh.EnsureRenderMesh(b);
            e.Display.DrawBrepShaded(b, mat);
            e.Display.DrawBrepWires(b, wire, -1);
        }
    }
}
