using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>
    /// Preview conduit that draws every unit at each entry of Positions. Objects listed through
    /// EnableWireframe are hidden from normal drawing and shown instead as a gray ghost mesh and a
    /// wireframe.
    /// </summary>
    internal class ZArrayConduit : ZPreviewConduit
    {
        private readonly List<ZObjectUnit> _units;
        public Plane Plane;
        public Point3d StartPt;
        public Point3d EndPt;
        public List<Point3d> Positions = new List<Point3d>();
        private HashSet<Guid> _wireframeIds = new HashSet<Guid>();
        public void EnableWireframe(IEnumerable<Guid> ids)
        {
            // Replaces the whole hidden set rather than adding to it. An empty set turns off both
            // the hiding and the ghost drawing.
            _wireframeIds = new HashSet<Guid>(ids);
        }

        private static readonly DisplayMaterial MatGhost = new DisplayMaterial(System.Drawing.Color.Gray, 0.8);

        public ZArrayConduit(List<ZObjectUnit> units, Plane plane)
        {
            _units = units;
            Plane = plane;
        }
        protected override void PreDrawObject(DrawObjectEventArgs e)
        {
            // Runs once for each document object, so only the listed source objects are
            // suppressed. The arrayed copies exist only in this preview.
            if (_wireframeIds.Contains(e.RhinoObject.Id))
            {
                e.DrawObject = false;
            }
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            // Every transformed copy must be inside the reported bounds, or the viewport can clip
            // copies that lie away from the source objects.
            base.CalculateBoundingBox(e);
            var baseXform = ArrayMath.BaseXform(Plane.Origin, Plane.XAxis, StartPt, EndPt);
            foreach (var pos in Positions)
            {
                // Aligns first with baseXform, then translates by the offset from StartPt.
                // PreDrawObjects and Bake use the same composition. For example, StartPt (0,0,0)
                // and pos (10,0,0) give a copy shifted 10 along X after alignment.
                var totalXform = Transform.Translation(pos - StartPt) * baseXform;
                foreach (var u in _units)
                {
                    // BoundingBox is a struct, so transforming this copy leaves the unit's own
                    // BBox unchanged.
                    var bbox = u.BBox;
                    bbox.Transform(totalXform);
                    e.IncludeBoundingBox(bbox);
                }
            }
        }

        protected override void PreDrawObjects(DrawEventArgs e)
        {
            var baseXform = ArrayMath.BaseXform(Plane.Origin, Plane.XAxis, StartPt, EndPt);
            foreach (var pos in Positions)
            {
                var xform = Transform.Translation(pos - StartPt) * baseXform;

                foreach (var u in _units)
                {
                    // Set before DrawUnit so each draw uses this position. After the loops it
                    // holds the transform of the last position.
                    u.CurrentXform = xform;
                    DrawUnit(e, u);
                }
            }
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // The ghost meshes are drawn only while the sources are hidden; otherwise they would
            // overlay the visible originals.
            if (_wireframeIds.Count == 0) return;

            foreach (var u in _units)
            {
                if(u.ProxyMesh != null)
                {
                    e.Display.PushModelTransform(Transform.Identity); // ProxyMesh是ID渲染后的空间坐标，不用Unit变换
                    e.Display.DrawMeshShaded(u.ProxyMesh, MatGhost);
                    e.Display.PopModelTransform();
                }
            }
        }

        protected override void DrawOverlay(DrawEventArgs e)
        {
            if (_wireframeIds.Count > 0)
            {
                foreach (var u in _units)
                {
                    DrawGhostWireframe(e.Display, u);
                }
            }

            DrawPlaneGuide(e);
            DrawTrendGuideLine(e);
        }

        private void DrawTrendGuideLine(DrawEventArgs e)
        {
            var dir = EndPt - StartPt;
            double segLen = dir.Length;
            // A zero-length segment has no direction to unitize, so the trend line and endpoint
            // marks are skipped.
            if (segLen < RhinoMath.ZeroTolerance) return;
            dir.Unitize();

            // Both endpoints ride 15% (relative to segment len) along the
            // line direction: StartExt lands on StartPt - 15%*dir,
            // EndExt lands on EndPt + 15%*dir. Neither is clamped —
            // visual peek beyond both endpoints is intentional.
            double guideExt = Math.Max(segLen * 0.15, RhinoMath.ZeroTolerance);
            Point3d startPtExt = StartPt - dir * guideExt;
            Point3d endPtExt = EndPt + dir * guideExt;

            var color = System.Drawing.Color.Black;
            // unchecked is needed because the constant is larger than int.MaxValue.
            e.Display.DrawPatternedLine(startPtExt, endPtExt, color, unchecked((int)0xCCCCCCCC), 1);
            DrawEndpointLabels(e, StartPt, EndPt);
        }

        internal static void DrawEndpointLabels(DrawEventArgs e, Point3d start, Point3d end)
        {
            var color = System.Drawing.Color.Black;
            e.Display.DrawPoint(start, PointStyle.Chevron, 6, color);
            e.Display.DrawPoint(end, PointStyle.Chevron, 6, color);
        }

        

        /// <summary>
        /// Draws the outline of a unit's source geometry as it sits, without a per-position
        /// transform.
        /// </summary>
        private static void DrawGhostWireframe(DisplayPipeline dp, ZObjectUnit unit)
        {
            // Block: proxy mesh is just a BBox approximation; the real Instance
            // geometry is rendered by the conduit at the per-position Transform.
            // Draw a single BBox guide here so the user has visual feedback
            // without doubling up on the block geometry.
            if (unit.IsBlock)
            {
                dp.DrawBox(unit.BBox, ZTokens.GuideColor, 2);
                return;
            }

            if (unit.ProxyMesh != null)
            {
                // A null result is possible and is skipped.
                var nakedEdges = unit.ProxyMesh.GetNakedEdges();
                if (nakedEdges != null)
                {
                    foreach (var edge in nakedEdges)
                    {
                        dp.DrawPolyline(edge, ZTokens.GuideColor, 2);
                    }
                }
            }

            // Outer family: Rhino.Geometry.Curve. Inner: every Curve concrete type.
            foreach (var obj in unit.Objects)
            {
                // Only curve geometry gets a wireframe here. Other objects show only their proxy
                // mesh edges.
                if (obj.Geometry is Rhino.Geometry.Curve c)
                    dp.DrawCurve(c, ZTokens.GuideColor, 2);
            }
        }

        private void DrawPlaneGuide(DrawEventArgs e)
        {
            // An invalid plane draws no axis guide at all.
            if (!Plane.IsValid) return;

            // Size from scene bbox so the guide stays visible at any document scale.
            var bbox = BoundingBox.Empty;
            foreach (var u in _units) bbox.Union(u.BBox);
            // With no units the bbox is invalid and the size falls back to 1. A diagonal of 10
            // gives an arrow of 2.5 and a font of 0.35. A diagonal of 0.4 hits the floors of 0.2
            // and 0.04375.
            double measureDim = bbox.IsValid ? bbox.Diagonal.Length : 1.0;
            if (measureDim < RhinoMath.ZeroTolerance) measureDim = 1.0;
            double arrowLen = Math.Max(measureDim * 0.25, 0.2);
            double fontHeight = Math.Max(measureDim * 0.035, 0.04375);

            // Transform from the original pick-frame to the conduit frame
            // (after baseXform aligns the X axis with the start→end trend).
            // Without this, the guide sits at the wrong place whenever
            // baseXform is non-identity (e.g. re-pick into Rhino's World plane).
            var baseXform = ArrayMath.BaseXform(Plane.Origin, Plane.XAxis, StartPt, EndPt);
            Point3d origin = baseXform * Plane.Origin;
            Vector3d xAxis = baseXform * Plane.XAxis;
            Vector3d yAxis = baseXform * Plane.YAxis;

            Point3d xEnd = origin + xAxis * arrowLen;
            Point3d yEnd = origin + yAxis * arrowLen;

            e.Display.DrawPoint(origin, PointStyle.Chevron, 6, System.Drawing.Color.FromArgb(27, 23, 23));
            e.Display.DrawArrow(new Line(origin, xEnd), System.Drawing.Color.Red);
            e.Display.DrawArrow(new Line(origin, yEnd), System.Drawing.Color.Green);

            // Axis labels sit just above each arrow tip (transformed plane so they
            // follow the same tilt the arrows do).
            e.Display.Draw3dText(new Text3d("X", new Plane(xEnd + xAxis * fontHeight * 0.4, xAxis, yAxis), fontHeight), System.Drawing.Color.Red);
            e.Display.Draw3dText(new Text3d("Y", new Plane(yEnd + yAxis * fontHeight * 0.4, xAxis, yAxis), fontHeight), System.Drawing.Color.Green);
        }
    }
}
