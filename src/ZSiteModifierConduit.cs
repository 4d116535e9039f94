/*
 * Draws a live preview of site surfaces in the Rhino viewports, with optional overlays for the
 * control grid, control points and contours. The owning dialog replaces the public lists and show
 * flags, then asks for a redraw. CalculateBoundingBox widens the view bounds to take in the result
 * breps and any shown grid or contour curves. PostDrawObjects then draws the breps shaded with
 * wires, followed by the grid, the points, and the contours with labels. Nothing is drawn unless
 * Enabled has been switched on through SetActive.
 */
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>
    /// Preview conduit for the Site Modifier dialog. Draws the computed site
    /// surfaces (Structural material) plus optional control-point/grid/contour overlays.
    /// </summary>
    class ZSiteModifierConduit : DisplayConduit
    {
        static readonly Color GridColor = Color.FromArgb(255, 255, 255);
        static readonly Color PointColor = Color.FromArgb(129, 1, 0);
        static readonly Color ContourColor = Color.FromArgb(129, 1, 0);
        static readonly Color ContourLabelText = Color.White;
        /// <summary>
        /// Line widths in pixels: major contours are drawn at 3 and minor contours at 1.
        /// </summary>
        const int ContourMinorWidth = 1;
        const int ContourMajorWidth = 3;

        /// <summary>
        /// The dialog replaces these lists on every recompute rather than editing them in place,
        /// and both overrides skip null entries.
        /// </summary>
        public List<Brep> Results { get; set; } = new List<Brep>();
        public List<Point3d> ControlPoints { get; set; } = new List<Point3d>();
        public bool ShowControlPoints { get; set; } = false;
        public List<Curve> GridCurves { get; set; } = new List<Curve>();
        public bool ShowGrid { get; set; } = false;
        public List<ZSiteModifierEngine.SiteContour> Contours { get; set; } = new List<ZSiteModifierEngine.SiteContour>();
        public bool ShowContour { get; set; } = false;

        public void SetActive(bool on) => Enabled = on;

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            // Results are always included, while the grid and contour curves count only when their
            // flags are set, so hidden overlays do not enlarge the bounds.
            foreach (var b in Results)  if (b != null) e.IncludeBoundingBox(b.GetBoundingBox(false));
            if (ShowGrid)
                foreach (var c in GridCurves) if (c != null) e.IncludeBoundingBox(c.GetBoundingBox(false));
            if (ShowContour)
                foreach (var c in Contours) if (c.Curve != null) e.IncludeBoundingBox(c.Curve.GetBoundingBox(false));
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            foreach (var b in Results)
            {
                if (b == null) continue;
                ZPreviewMesh.EnsureRenderMesh(b, null);
                e.Display.DrawBrepShaded(b, ZMaterials.Structural);
                e.Display.DrawBrepWires(b, ZMaterials.StructuralWire, -1);
            }

            if (ShowGrid)
            {
                foreach (var c in GridCurves)
                    if (c != null) e.Display.DrawCurve(c, GridColor, 1);
            }
            // The count check skips the DrawPoints call when the list is empty.
            if (ShowControlPoints && ControlPoints.Count > 0)
                e.Display.DrawPoints(ControlPoints, PointStyle.RoundControlPoint, 4, PointColor);

            if (ShowContour)
            {
                foreach (var c in Contours)
                {
                    if (c.Curve == null) continue;
                    e.Display.DrawCurve(c.Curve, ContourColor, c.IsMajor ? ContourMajorWidth : ContourMinorWidth);
                    // Only major contours with a non-empty label get a dot, placed halfway along
                    // the curve's arc length rather than at its parameter midpoint.
                    if (c.IsMajor && !string.IsNullOrEmpty(c.Label))
                        e.Display.DrawDot(c.Curve.PointAtNormalizedLength(0.5), c.Label, ContourColor, ContourLabelText);
                }
            }
        }
    }
}
