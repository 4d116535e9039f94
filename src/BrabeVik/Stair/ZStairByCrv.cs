/*
 * Asks for one open, flat curve of useful length as a stair path, then a point that chooses the
 * starting end, and hands a copy of the curve with its object id to the stair-by-curve dialog.
 * Length, closedness and flatness are checked in that order and each failure cancels;
 * self-intersection only prints a warning.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrabeVik.Commands
{
    public class zStairByCrv : Command
    {
        public override string EnglishName => "zStairByCrv";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select a curve for the stair path");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);
            if (go.GetMultiple(1, 1) != GetResult.Object)
                return Result.Cancel;

            var objRef = go.Object(0);
            var curveId = objRef.ObjectId;
            var curve = objRef.Curve();
            if (curve == null || !curve.IsValid)
            {
                RhinoApp.WriteLine("zStairByCrv: could not read the curve.");
                return Result.Cancel;
            }

            double tol = doc.ModelAbsoluteTolerance;
            // Paths of ten tolerances or less are refused; with a tolerance of 0.01 that is 0.1
            // units.
            if (curve.GetLength() <= tol * 10.0)
            {
                RhinoApp.WriteLine("zStairByCrv: curve is too short to build a stair.");
                return Result.Cancel;
            }

            if (curve.IsClosed)
            {
                RhinoApp.WriteLine("zStairByCrv: the path must be an OPEN curve (closed curves are not allowed).");
                return Result.Cancel;
            }

            var bbox = curve.GetBoundingBox(true);
            // Flat means a Z extent within the tolerance, floored at 1e-6 so a zero tolerance
            // still allows rounding.
            if (bbox.Max.Z - bbox.Min.Z > Math.Max(tol, 1e-6))
            {
                RhinoApp.WriteLine("zStairByCrv: the path must be a HORIZONTAL (flat) 2D curve.");
                return Result.Cancel;
            }

            if (SelfIntersects(curve, tol))
                RhinoApp.WriteLine("zStairByCrv: curve appears to self-intersect - treads may overlap.");

            // Skipping the pick keeps the curve's own start; otherwise the nearer end wins, and a
            // tie stays at the start.
            bool startFromEnd = false;
            var gp = new GetPoint();
            gp.SetCommandPrompt("Pick the stair start point (nearer curve end)");
            if (gp.Get() == GetResult.Point)
            {
                var pt = gp.Point();
                if (pt.DistanceTo(curve.PointAtEnd) < pt.DistanceTo(curve.PointAtStart))
                    startFromEnd = true;
            }

            var dlg = new ZStairByCrvDialog(doc, curve.DuplicateCurve(), curveId, startFromEnd);
            if (!dlg.ShowCentered())
                return Result.Cancel;
            return Result.Success;
        }

        /// <summary>
        /// Any event CurveSelf reports, overlaps included, counts as an intersection; a null result
        /// counts as none.
        /// </summary>
        static bool SelfIntersects(Curve c, double tol)
        {
            CurveIntersections ci = Intersection.CurveSelf(c, tol);
            return ci != null && ci.Count > 0;
        }
    }
}
