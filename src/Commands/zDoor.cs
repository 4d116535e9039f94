/*
 * Starts door placement in three steps: the user picks a wall face, then picks a base point, then
 * the dialog opens. From the picked face the command derives the wall's plane and a wall-aligned
 * horizontal and up basis. That basis locates the face's bottom edge, and the base-point pick is
 * constrained to that edge. A rectangle sized from the last-used door width and height is drawn at
 * the cursor. Object snaps are off only during that pick. The view then zooms onto the rectangle,
 * and the wall id, face index and base point go to ZDoorDialog.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Drawing;

namespace BrabeVik.Commands
{
    public class zDoor : Command
    {
        public override string EnglishName => "zDoor";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select the wall surface");
            go.GeometryFilter = ObjectType.Brep | ObjectType.Surface | ObjectType.Extrusion;
            // Sub-object selection lets a single brep face be picked, which is what gives
            // GeometryComponentIndex a BrepFace index below.
            go.SubObjectSelect = true;
            go.EnablePreSelect(true, true);
            go.EnablePostSelect(true);

            // One or more objects may be selected, but only the first is used.
            if (go.GetMultiple(1, 0) != GetResult.Object) return Result.Cancel;

            var objRef = go.Object(0);
            var obj = objRef.Object();
            if (obj?.Geometry == null) return Result.Cancel;

            var wallId = obj.Id;
            // faceIdx is -1 when a whole object was picked instead of one face.
            int faceIdx = objRef.GeometryComponentIndex.ComponentIndexType == ComponentIndexType.BrepFace
                ? objRef.GeometryComponentIndex.Index : -1;

            Plane wallPlane = Plane.WorldXY;
            // Surfaces and extrusions are converted to a brep so faces can be searched the same
            // way in every case.
            var brep = obj.Geometry as Brep ?? (obj.Geometry as Surface)?.ToBrep() ?? (obj.Geometry as Extrusion)?.ToBrep();
            double tol = doc.ModelAbsoluteTolerance;
            BrepFace wallFace = null;
            if (brep != null && brep.Faces.Count > 0)
            {
                bool got = false;
                if (faceIdx >= 0 && faceIdx < brep.Faces.Count)
                {
                    wallFace = brep.Faces[faceIdx];
                    // TryGetPlane fails on a non-planar face, in which case the nearest-face
                    // search below runs instead.
                    got = wallFace.TryGetPlane(out wallPlane, tol);
                }
                if (!got)
                {
                    // Fall back to the face whose surface is closest to the pick point.
                    var pickPt = objRef.SelectionPoint();
                    BrepFace best = null;
                    double bestD = double.MaxValue;
                    foreach (var f in brep.Faces)
                    {
                        // The face whose closest point lies nearest the selection point wins;
                        // faces where ClosestPoint fails are skipped.
                        if (f.ClosestPoint(pickPt, out double u, out double v))
                        {
                            var p = f.PointAt(u, v);
                            double d = p.DistanceTo(pickPt);
                            if (d < bestD) { bestD = d; best = f; }
                        }
                    }
                    if (best != null)
                    { faceIdx = best.FaceIndex; wallFace = best; best.TryGetPlane(out wallPlane, tol); }
                    else { faceIdx = 0; wallFace = brep.Faces[0]; brep.Faces[0].TryGetPlane(out wallPlane, tol); }
                }
            }

            // --- Step 2: pick the basepoint, constrained to the wall's bottom edge ---
            var prevW = ZDoorDialogDefaults.LastWidthModel(doc);
            var prevH = ZDoorDialogDefaults.LastHeightModel(doc);

            // Wall-aligned basis for the preview rectangle.
            var prevUp = Vector3d.ZAxis - Vector3d.ZAxis * wallPlane.Normal * wallPlane.Normal;
            if (!prevUp.Unitize()) prevUp = wallPlane.YAxis;
            // Normal crossed with up gives the along-wall direction; normal (1,0,0) and up (0,0,1)
            // give (0,-1,0).
            Vector3d prevHoriz = Vector3d.CrossProduct(wallPlane.Normal, prevUp);
            if (!prevHoriz.Unitize()) prevHoriz = wallPlane.XAxis;

            // Wall's bottom edge = lowest Z corner of the selected wall face. Computed in world
            // coords by projecting the face into the wall's local (horiz, up) basis — using a
            // local-basis transform with already-world BBox corners would double-transform and
            // miss the wall entirely.
            Line? bottomLine = null;
            if (wallFace != null)
            {
                var localPlane = new Plane(wallPlane.Origin, prevHoriz, prevUp);
                // ChangeBasis maps world coordinates into the (horiz, up) plane, so the box below
                // is measured along the wall and upward rather than in world axes.
                var toLocal = Transform.ChangeBasis(Plane.WorldXY, localPlane);
                var faceBBoxLocal = wallFace.GetBoundingBox(toLocal);
                if (faceBBoxLocal.IsValid)
                {
                    // Min.X is the leftmost point along the wall and Min.Y the lowest point,
                    // converted back to world by stepping from the plane origin along each axis.
                    var botLeftWorld = wallPlane.Origin + prevHoriz * faceBBoxLocal.Min.X + prevUp * faceBBoxLocal.Min.Y;
                    // The constraint line extends this far on both sides of the bottom-left corner
                    // so the pick can slide anywhere along the wall. With a 3000-wide face and a
                    // 900 door: max(3000, 900) × 4 + 1 = 12001 each way.
                    double halfSpan = System.Math.Max(faceBBoxLocal.Max.X - faceBBoxLocal.Min.X, prevW) * 4.0 + 1.0;
                    bottomLine = new Line(botLeftWorld - prevHoriz * halfSpan, botLeftWorld + prevHoriz * halfSpan);
                }
            }

            bool origOsnap = Rhino.ApplicationSettings.ModelAidSettings.Osnap;
            // Object snaps are turned off only for the base-point pick; the finally block restores
            // the user's setting even on cancel.
            Rhino.ApplicationSettings.ModelAidSettings.Osnap = false;

            Point3d basePoint;
            try
            {
                var gp = new GetPoint();
                gp.SetCommandPrompt("Pick door base point along the wall's bottom edge");
                if (bottomLine.HasValue) gp.Constrain(bottomLine.Value.From, bottomLine.Value.To);
                else gp.Constrain(wallPlane, false);

                gp.DynamicDraw += (s, e) =>
                {
                    var pt = e.CurrentPoint;
                    // The preview rectangle is centered horizontally on the cursor and rises prevH
                    // along the wall's up direction.
                    var bl = pt - prevHoriz * (prevW / 2.0);
                    var br = pt + prevHoriz * (prevW / 2.0);
                    var tr = br + prevUp * prevH;
                    var tl = bl + prevUp * prevH;
                    var poly = new[] { bl, br, tr, tl, bl };
                    e.Display.DrawPolyline(poly, Color.FromArgb(220, 129, 1, 0), 2);
                    e.Display.DrawPoint(pt, PointStyle.X, 8, Color.FromArgb(129, 1, 0));
                };

                // Returning inside the try still runs the finally, so the osnap setting is
                // restored.
                if (gp.Get() != GetResult.Point) return Result.Cancel;
                basePoint = gp.Point();
            }
            finally
            {
                Rhino.ApplicationSettings.ModelAidSettings.Osnap = origOsnap;
            }

            // These are the same four corners as the preview rectangle, placed at the chosen base
            // point.
            var zoomPts = new[]
            {
                basePoint - prevHoriz * (prevW / 2.0),
                basePoint + prevHoriz * (prevW / 2.0),
                basePoint - prevHoriz * (prevW / 2.0) + prevUp * prevH,
                basePoint + prevHoriz * (prevW / 2.0) + prevUp * prevH,
            };
            var zoomBB = new BoundingBox(zoomPts);
            var activeViewport = doc.Views.ActiveView?.ActiveViewport;
            if (activeViewport != null)
            {
                // Inflate by ~25% so the rectangle sits comfortably centered with a bit of margin.
                zoomBB.Inflate(zoomBB.Diagonal.Length * 0.25 + 12.0);
                activeViewport.ZoomBoundingBox(zoomBB);
                doc.Views.Redraw();
            }

            var dlg = new ZDoorDialog(wallId, faceIdx, basePoint, doc);
            // The command succeeds only when the dialog's ShowCentered returns true.
            return dlg.ShowCentered() ? Result.Success : Result.Cancel;
        }
    }
}
