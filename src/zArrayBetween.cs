/*
 * Implements a Rhino command that lays out copies of the selected objects along a line between two
 * picked points. Selected objects are grouped into units, and a base plane is set up: a lone point
 * or linear curve fixes it at once, otherwise the user picks an origin, an X direction and a Y
 * side. Next come the start and end points, and the command hands everything to ArrayDialog. While
 * the user picks, ArrayPickConduit previews the copies from public fields that the pick methods
 * fill in. ArrayMath supplies the copy positions and the transform that carries origin and X axis
 * onto the start point and path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Commands;
using Rhino.Display;
using Rhino.UI;
using Command = Rhino.Commands.Command;
using Color = System.Drawing.Color;

namespace BrabeVik
{
    public class zArrayBetween : Command
    {
        public override string EnglishName { get { return "zArrayBetween"; } }

        /// <summary>
        /// Runs selection, plane, start point, end point and then the dialog, in that order. Every
        /// early return after the conduit is created disables it first, so no preview stays on
        /// screen after a cancel.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select objects to array");
            go.GroupSelect = true;
            go.EnablePreSelect(true, true);
            // At least one object is required, with no upper limit.
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success) return go.CommandResult();

            var objs = go.Objects();
            var units = ZObjectSelector.Build(objs, doc);

            var bbox = BoundingBox.Empty;
            foreach (var u in units) bbox.Union(u.BBox);
            // Fails when no unit contributed a valid box.
            if (!bbox.IsValid) return Result.Failure;

            // Enabled at once, but the conduit draws nothing until Origin is set, and no copies
            // until XAxis and StartPt are set too.
            var pickConduit = new ArrayPickConduit { Enabled = true, Units = units, Doc = doc };

            Point3d origin;
            Vector3d xAxis, yAxis;

            if (TryAutoPlane(objs, doc, out origin, out xAxis, out yAxis))
            {
                // The auto plane uses world X/Y, and since the conduit is off here, the start and
                // end picks get no preview on this path.
                pickConduit.Enabled = false;   // no picks to preview
            }
            else
            {
                var originOpt = PickOrigin(pickConduit);
                if (!originOpt.HasValue) { pickConduit.Enabled = false; return Result.Cancel; }
                origin = originOpt.Value;
                pickConduit.Origin = origin;

                var xAxisOpt = PickXAxis(origin, pickConduit);
                if (!xAxisOpt.HasValue) { pickConduit.Enabled = false; return Result.Cancel; }
                xAxis = xAxisOpt.Value;

                var yAxisOpt = PickYSide(doc, origin, xAxis, pickConduit);
                if (!yAxisOpt.HasValue) { pickConduit.Enabled = false; return Result.Cancel; }
                yAxis = yAxisOpt.Value;
            }

            var plane = new Plane(origin, xAxis, yAxis);
            // Origin is assigned here too, because the auto-plane path never set it on the
            // conduit.
            pickConduit.Origin = origin;

            var getStart = new GetPoint();
            getStart.SetCommandPrompt("Array start point");
            getStart.Get();
            if (getStart.CommandResult() != Result.Success)
            {
                pickConduit.Enabled = false;
                return getStart.CommandResult();
            }
            var startPt = getStart.Point();
            // With StartPt set and EndPt still null, the conduit treats the end as the start, so
            // it previews a single copy at the start.
            pickConduit.StartPt = startPt;

            var getEnd = new GetPoint();
            getEnd.SetCommandPrompt("Array end point");
            getEnd.DrawLineFromPoint(startPt, true);
            // GetPointDrawEventArgs carries the live rubber-band point from
            // DynamicMouseMove, which is what conduit.EndPt must be updated from.
            getEnd.DynamicDraw += (s, e) => { pickConduit.EndPt = e.CurrentPoint; };
            // Each mouse move rewrites EndPt, so the next redraw recomputes every copy position
            // for the current rubber-band end.
            getEnd.Get();
            if (getEnd.CommandResult() != Result.Success)
            {
                pickConduit.Enabled = false;
                return getEnd.CommandResult();
            }
            var endPt = getEnd.Point();
            pickConduit.Enabled = false;

            // Coincident points give no direction to align to, so the command stops before opening
            // the dialog.
            if (startPt.DistanceTo(endPt) < RhinoMath.ZeroTolerance) return Result.Failure;

            var dialog = new ArrayDialog(units, plane, startPt, endPt, doc);
            ZWindowMemory.Attach(dialog, "zArrayBetween");
            dialog.Show(doc);

            // Success is returned as soon as the dialog is shown.
            return Result.Success;
        }

        /// <summary>
        /// Any result other than a point, such as Escape or Enter, yields null. Setting the
        /// conduit's Origin makes the origin dot appear in the overlay.
        /// </summary>
        internal static Point3d? PickOrigin(ArrayPickConduit conduit = null)
        {
            var gp = new GetPoint();
            gp.SetCommandPrompt("Pick base plane origin");
            if (gp.Get() != GetResult.Point) return null;
            var pt = gp.Point();
            if (conduit != null) conduit.Origin = pt;
            return pt;
        }

        /// <summary>
        /// Returns the unit direction from the origin to the pick, or null when the pick lies on
        /// the origin and cannot be unitized. Example: origin (0,0,0), pick (3,4,0) gives X
        /// (0.6,0.8,0) and AxisLen 5, and AxisLen also sets the drawn length of the Y arrow.
        /// </summary>
        internal static Vector3d? PickXAxis(Point3d origin, ArrayPickConduit conduit = null)
        {
            var xColor = Color.Red;
            var gp = new GetPoint();
            gp.SetCommandPrompt("Pick X-axis direction");
            gp.DrawLineFromPoint(origin, true);
            gp.DynamicDraw += (s, e) =>
                e.Display.DrawArrow(new Line(origin, e.CurrentPoint), xColor);
            if (gp.Get() != GetResult.Point) return null;
            var pt = gp.Point();
            var dir = pt - origin;
            if (!dir.Unitize()) return null;
            if (conduit != null)
            {
                conduit.XAxis  = dir;
                conduit.AxisLen = origin.DistanceTo(pt);
            }
            return dir;
        }

        /// <summary>
        /// The Y direction is fixed by the construction plane, and the user only picks its sign.
        /// When no conduit is passed, a temporary one is created and disabled in finally, while a
        /// caller's conduit is left enabled.
        /// </summary>
        internal static Vector3d? PickYSide(RhinoDoc doc, Point3d origin, Vector3d xAxis,
                                           ArrayPickConduit conduit = null)
        {
            bool ownConduit = (conduit == null);
            if (conduit == null) conduit = new ArrayPickConduit();
            conduit.Enabled = true;
            try
            {
                conduit.Origin = origin;
                conduit.XAxis  = xAxis;
                // Guards the arrow length when X was supplied without PickXAxis having set
                // AxisLen.
                if (conduit.AxisLen <= 0) conduit.AxisLen = 1.0;

                // Auto-derive Y: perpendicular to X, lying in the active construction plane.
                var cPlane = doc.Views.ActiveView?.ActiveViewport.ConstructionPlane() ?? Plane.WorldXY;
                // Example: for a world XY construction plane and X = (1,0,0), Z×X =
                // (0,0,1)×(1,0,0) = (0,1,0), so auto Y is world +Y. If X is parallel to the plane
                // normal, the cross product is zero and Unitize fails.
                var autoY  = Vector3d.CrossProduct(cPlane.ZAxis, xAxis);
                if (!autoY.Unitize()) autoY = Vector3d.YAxis; // X is vertical -- fall back to +Y
                conduit.YHint = autoY;                         // preview: line at +90deg from X

                var yColor = Color.Green;
                var gp = new GetPoint();
                gp.SetCommandPrompt("Pick Y-axis side (Enter = auto)");
                gp.AcceptNothing(true);
                gp.DynamicDraw += (s, e) =>
                {
                    // The cursor is projected onto auto Y, so the arrow flips to whichever side
                    // the cursor is on.
                    double proj = (e.CurrentPoint - origin) * autoY;
                    var tip = origin + autoY * proj;
                    e.Display.DrawArrow(new Line(origin, tip), yColor);
                };
                GetResult result = gp.Get();
                Vector3d yAxis;
                if (result == GetResult.Nothing)
                {
                    yAxis = autoY;
                }
                else if (result == GetResult.Point)
                {
                    var pt   = gp.Point();
                    double proj = (pt - origin) * autoY;
                    // Example: with auto Y (0,1,0) and a pick 3 units below the origin, proj is
                    // -3, so Y becomes (0,-1,0). A pick exactly on the X line (proj 0) keeps +auto
                    // Y.
                    yAxis = proj >= 0 ? autoY : -autoY;
                }
                else return null;

                // Clearing YHint hides the gray dotted guide, and setting YAxis makes the overlay
                // show the solid green arrow instead.
                conduit.YHint = null;
                conduit.YAxis = yAxis;
                return yAxis;
            }
            finally { if (ownConduit) conduit.Enabled = false; }
        }

        /// <summary>Exactly one point object or linear curve selected -> use its location (the curve's
        /// start) as origin with the world X/Y axes and skip the three picks.</summary>
        internal static bool TryAutoPlane(ObjRef[] objs, RhinoDoc doc,
                                          out Point3d origin, out Vector3d xAxis, out Vector3d yAxis)
        {
            // The out values are assigned up front because every false return must still set them.
            origin = Point3d.Origin; xAxis = Vector3d.XAxis; yAxis = Vector3d.YAxis;
            var items = objs.Select(o => o.Object()).ToList();
            // A group picked through GroupSelect yields several objects here, so it falls through
            // to the manual picks.
            if (items.Count != 1) return false;
            if (items[0].Geometry is Point pt)            { origin = pt.Location; return true; }
            // Only the curve's start is used. The axes stay world X/Y whatever the curve's
            // direction.
            if (items[0].Geometry is Curve crv && crv.IsLinear()) { origin = crv.PointAtStart; return true; }
            return false;
        }

    }

    // ----------------------------------------------------------------
    // Interactive preview conduit
    // ----------------------------------------------------------------

    class ArrayPickConduit : ZPreviewConduit
    {
        /// <summary>
        /// Shared color for the origin and start-point dots.
        /// </summary>
        static readonly Color Dark = Color.FromArgb(27, 23, 23);

        /// <summary>
        /// Null means the stage has not been picked yet, and each draw method checks these fields
        /// before it uses them.
        /// </summary>
        public Point3d?    Origin;
        public double      AxisLen = 1.0;
        public Vector3d?   XAxis;
        public Vector3d?   YHint;
        public Vector3d?   YAxis;
        public Point3d?    StartPt;
        public Point3d?    EndPt;
        public List<ZObjectUnit> Units;
        public RhinoDoc    Doc;

        /// <summary>
        /// Enlarges the view bounds to cover every transformed copy so the preview is not clipped.
        /// The settings reads and position math must match PreDrawObjects, or the bounds and the
        /// drawn copies would differ.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            base.CalculateBoundingBox(e);

            if (Units == null || !Origin.HasValue || !XAxis.HasValue || !StartPt.HasValue)
                return;

            var settings = BrabeVikPlugIn.Instance?.Settings;
            // Mode 0 or missing settings means even mode. Count defaults to 5 and spacing to 5.5.
            bool even    = (settings == null) || settings.GetInteger("zArrayBetween_mode", 0) == 0;
            double count = settings?.GetDouble("zArrayBetween_count", 5.0) ?? 5.0;
            double spacingModelUnits = settings?.GetDouble("zArrayBetween_spacing", 5.5) ?? 5.5;
            bool evenFit = settings?.GetBool("zArrayBetween_evenFit", false) ?? false;

            // Before the end is picked, the start stands in for the end, and ComputePositions then
            // returns just the start.
            Point3d endPt = EndPt ?? StartPt.Value;
            var positions = ArrayMath.ComputePositions(StartPt.Value, endPt, even, count, spacingModelUnits, evenFit);
            var baseXform = ArrayMath.BaseXform(Origin.Value, XAxis.Value, StartPt.Value, endPt);

            foreach (var pos in positions)
            {
                // Rhino applies the right-hand transform first, so each copy is first placed by
                // baseXform and then slid along the path. At the first position the slide is zero.
                var cumXform = Transform.Translation(pos - StartPt.Value) * baseXform;
                foreach (var unit in Units)
                {
                    var box = unit.BBox;
                    // Transforming a bounding box yields the axis-aligned box around its moved
                    // corners, which can be larger than the rotated geometry.
                    box.Transform(cumXform);
                    e.IncludeBoundingBox(box);
                }
            }
        }

        /// <summary>
        /// Draws every unit at every position by setting the unit's CurrentXform before calling
        /// DrawUnit. After the loop each unit keeps the last copy's transform.
        /// </summary>
        protected override void PreDrawObjects(DrawEventArgs e)
        {
            if (Units == null || Doc == null || !Origin.HasValue || !XAxis.HasValue || !StartPt.HasValue) return;

            var settings = BrabeVikPlugIn.Instance?.Settings;
            bool even    = (settings == null) || settings.GetInteger("zArrayBetween_mode", 0) == 0;
            double count = settings?.GetDouble("zArrayBetween_count", 5.0) ?? 5.0;
            double spacingModelUnits = settings?.GetDouble("zArrayBetween_spacing", 5.5) ?? 5.5;
            bool evenFit = settings?.GetBool("zArrayBetween_evenFit", false) ?? false;

            Point3d endPt = EndPt ?? StartPt.Value;
            var positions = ArrayMath.ComputePositions(StartPt.Value, endPt, even, count, spacingModelUnits, evenFit);
            var baseXform = ArrayMath.BaseXform(Origin.Value, XAxis.Value, StartPt.Value, endPt);

            foreach (var pos in positions)
            {
                var cumXform = Transform.Translation(pos - StartPt.Value) * baseXform;
                foreach (var unit in Units)
                {
                    unit.CurrentXform = cumXform;
                    DrawUnit(e, unit);
                }
            }
        }

        /// <summary>
        /// Draws the origin dot, the red X arrow, a gray two-sided Y guide while the side is
        /// undecided, and then the green Y arrow. Endpoint labels appear once both path points
        /// exist.
        /// </summary>
        protected override void DrawOverlay(DrawEventArgs e)
        {
            if (!Origin.HasValue) return;
            var o = Origin.Value;

            e.Display.DrawPoint(o, PointStyle.RoundActivePoint, 6, Dark);

            if (XAxis.HasValue)
                e.Display.DrawArrow(new Line(o, o + XAxis.Value * AxisLen), Color.Red);

            if (YHint.HasValue && !YAxis.HasValue)
                e.Display.DrawDottedLine(o - YHint.Value * AxisLen, o + YHint.Value * AxisLen, Color.Gray);

            if (YAxis.HasValue)
                e.Display.DrawArrow(new Line(o, o + YAxis.Value * AxisLen), Color.Green);

            if (StartPt.HasValue && EndPt.HasValue)
                ZArrayConduit.DrawEndpointLabels(e, StartPt.Value, EndPt.Value);
            else if (StartPt.HasValue)
                e.Display.DrawPoint(StartPt.Value, PointStyle.RoundActivePoint, 6, Dark);
        }
    }

    // ----------------------------------------------------------------
    // Position math
    // ----------------------------------------------------------------

    static class ArrayMath
    {
        /// <summary>
        /// Upper bound on copies in spacing mode, with or without Even Fit.
        /// </summary>
        const int MaxPositions = 50000;

        /// <summary>Copy-origin positions, shared by the interactive preview conduit and the live dialog.
        ///  Even:  count copies spread evenly from startPt to endPt.
        ///  Spacing:  copies at fixed model-unit intervals along the path, the first at startPt;
        ///  endPt is added as the final copy unless the last one already lands on it.
        ///  Even Fit (spacing mode only): rounds span/spacing to the nearest whole number and
        ///  spreads that many intervals evenly over the whole span.
        ///  Spacing mode is capped at MaxPositions copies.</summary>
        public static List<Point3d> ComputePositions(Point3d startPt, Point3d endPt,
                                                   bool even, double count, double spacingModelUnits,
                                                   bool evenFit = false)
        {
            // A zero-length path returns only the start point, whatever the mode.
            double totalDist = startPt.DistanceTo(endPt);
            Vector3d dir = endPt - startPt;
            if (!dir.Unitize())
                return new List<Point3d> { startPt };

            if (even)
            {
                // Count is truncated. Example: count 5 over a distance of 10 gives points at 0,
                // 2.5, 5, 7.5 and 10.
                int n = Math.Max(1, (int)count);
                if (n < 2) return new List<Point3d> { startPt };
                return Enumerable.Range(0, n)
                    .Select(i => startPt + dir * (totalDist * i / (double)(n - 1)))
                    .ToList();
            }
            // Spacing mode.
            if (spacingModelUnits <= 0) return new List<Point3d>();
            if (evenFit)
            {
                // Example: distance 10 and spacing 3 give round(3.33) = 3 intervals, so n = 4 with
                // an actual step of 3.33. Math.Round's default rounds halves to even, so 2.5
                // becomes 2 intervals.
                int n = Math.Max(2, (int)Math.Round(totalDist / spacingModelUnits) + 1);
                if (n > MaxPositions)
                {
                    RhinoApp.WriteLine($"zArrayBetween: spacing is too small for this distance -- capped at {MaxPositions} copies instead of the full Even Fit count. Increase spacing or shorten the array.");
                    n = MaxPositions;
                }
                return Enumerable.Range(0, n)
                    .Select(i => startPt + dir * (totalDist * i / (double)(n - 1)))
                    .ToList();
            }
            var positions = new List<Point3d>();
            // The 1e-10 margin stops a step that lands on the end through float accumulation.
            // Example: distance 10 and spacing 3 give 0, 3, 6 and 9, and then the end at 10 is
            // appended. Distance 9 gives 0, 3 and 6, and then 9 is appended once.
            for (double d = 0; d < totalDist - 1e-10; d += spacingModelUnits)
            {
                // When the cap is hit, the list is returned as is, and the end point is not
                // appended.
                if (positions.Count >= MaxPositions)
                {
                    RhinoApp.WriteLine($"zArrayBetween: spacing is too small for this distance -- capped at {MaxPositions} copies instead of continuing to the full span. Increase spacing or shorten the array.");
                    return positions;
                }
                positions.Add(startPt + dir * d);
            }
            // The end is appended unless the last step already lies on it within 1e-10.
            if (positions.Count == 0 || positions[positions.Count - 1].DistanceTo(endPt) > 1e-10)
                positions.Add(endPt);
            return positions;
        }

        /// <summary>The actual per-copy spacing Even Fit ends up with (matches ComputePositions's
        ///  even-fit branch).</summary>
        public static double EvenFitActualSpacing(double totalDist, double spacingModelUnits)
        {
            // Uses the same interval count as the Even Fit branch. Example: distance 10 and
            // spacing 3 return 10/3 ≈ 3.33. Invalid input returns 0.
            if (spacingModelUnits <= 0 || totalDist <= 0) return 0;
            int n = Math.Max(2, (int)Math.Round(totalDist / spacingModelUnits) + 1);
            return totalDist / (n - 1);
        }

        /// <summary>Base transform: origin -> startPt, oriented to X-axis -> start->end.</summary>
        public static Transform BaseXform(Point3d origin, Vector3d xAxis, Point3d startPt, Point3d endPt)
        {
            // Moves the origin onto the start point, then rotates about the start point from xAxis
            // to the path direction. Only X is aligned, and the picked Y axis plays no part.
            // Example: origin (0,0,0), X (1,0,0), path from (5,0,0) to (5,10,0) gives a shift of 5
            // along X and then a 90° turn about Z.
            Vector3d endDir = endPt - startPt;
            if (!endDir.Unitize())
                return Transform.Translation(startPt - origin);
            var r = Transform.Rotation(xAxis, endDir, startPt);
            var t = Transform.Translation(startPt - origin);
            // r*t applies the translation first, so the rotation center startPt is where the
            // origin has landed.
            return r * t;
        }
    }
}
