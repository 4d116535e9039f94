using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace BrabeVik.Commands
{
    /// <summary>
    /// Creates a section mark from a set of model objects, a jogged line on the active construction
    /// plane and a chosen keep side, then opens the Section Manager on it.
    /// </summary>
    public class ZSectionCmd : Command
    {
        public override string EnglishName => "zSection";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Show every existing section preview first so the reference is complete.
            ZSectionManager.ShowAllPreviews(doc);

            // 1) pick model objects to section: breps, SubDs, meshes and extrusions.
            var go = new GetObject();
            go.SetCommandPrompt("Select surfaces / meshes / solids to section");
            go.GeometryFilter = ObjectType.Brep | ObjectType.SubD | ObjectType.Mesh
                                | ObjectType.Extrusion;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            if (go.GetMultiple(1, 0) != GetResult.Object) return Result.Cancel;
            var ids = go.Objects().Select(o => o.ObjectId).ToList();
            var view = doc.Views.ActiveView;
            if (view == null) return Result.Failure;
            var plane = view.ActiveViewport.ConstructionPlane();
            var n = plane.Normal;

            // 2) draw the line jogged: pick a point, then pick the next; Enter ends
            var pts = ZSectionInput.GetJoggedPolyline(plane);
            // A null list means the pick was aborted. A single point has no segment, so it cancels
            // as well.
            if (pts == null || pts.Count < 2) return Result.Cancel;
            var line = new Polyline(pts);

            // 3) pick which side to keep; a preview marker shows the side that
            // counts. A point exactly on the mark line keeps the default side.
            int sign = ZSectionInput.GetKeepSign(plane, line, n);
            // GetKeepSign maps a point on the line to the default side, so zero here only ever
            // means the user cancelled.
            if (sign == 0) return Result.Cancel;

            // 4) commit the marker on the section layer carrying the structured mark,
            // plus its label.
            var attr = new ObjectAttributes();
            attr.LayerIndex = ZSectionManager.EnsureSectionLayer(doc);
            attr.ColorSource = ObjectColorSource.ColorFromObject;
            attr.ObjectColor = ZSectionManager.DefaultMarkColor;
            // The mark, normal, side and object ids must be stamped into the attributes before
            // AddCurve, because the curve is added with these attributes.
            ZSectionManager.StampMark(attr, Guid.NewGuid(), n, sign, ids);
            ZSectionLabel.Ensure(doc, attr);
            if (doc.Objects.AddCurve(new PolylineCurve(pts), attr) == Guid.Empty) return Result.Failure;
            // This runs after the curve is added so that the new mark is read back from the
            // document along with the existing ones.
            ZSectionManager.ReconcileFromDocument(doc);
            doc.Views.Redraw();
            // open the Section Manager on the new section line
            ZSectionManagerForm.ShowSingleton(doc);
            return Result.Success;
        }
    }

    // jogged pick for the section line: each pick adds a point, Enter
    // ends the line. The preview shows the already-accepted polyline and
    // the rubber band to the cursor, both in gray.
    internal static class ZSectionInput
    {
        public static List<Point3d> GetJoggedPolyline(Plane cplane)
        {
            var pts = new List<Point3d>();
            GetResult r;
            while (true)
            {
                var gp = new GetPoint();
                gp.SetCommandPrompt(pts.Count == 0 ? "Section line start" : "Next point. Press Enter to finish");
                gp.Constrain(cplane, false);
                if (pts.Count > 0)
                {
                    gp.AcceptNothing(true);     // Enter finishes the line
                    // The base point is the last accepted point, so the rubber band starts where
                    // the line currently ends.
                    gp.SetBasePoint(pts[pts.Count - 1], true);
                    // A fresh GetPoint and snapshot are made each round. The handler draws only
                    // the points accepted before this pick, not ones added later.
                    var snapshot = pts.ToArray();
                    gp.DynamicDraw += (s, e) =>
                    {
                        e.Display.DrawPolyline(snapshot, System.Drawing.Color.Gray);   // already accepted
                        e.Display.DrawLine(snapshot[snapshot.Length - 1], e.CurrentPoint, System.Drawing.Color.Gray);
                    };
                }
                r = gp.Get();
                if (r != GetResult.Point) break;
                pts.Add(gp.Point());
            }
            // Enter (Nothing) is only accepted once at least one point exists. A cancel or any
            // other result returns null.
            return r != GetResult.Nothing ? null : pts;  // only Enter finishes; anything else aborts
        }

        /// <summary>
        /// Returns -1 or +1 for the picked side, and 0 only when the pick is cancelled.
        /// </summary>
        public static int GetKeepSign(Plane cplane, Polyline mark, Vector3d normal)
        {
            var gp = new GetPoint();
            gp.SetCommandPrompt("Pick the side to KEEP");
            gp.Constrain(cplane, false);
            var markArr = mark.ToArray();
            gp.DynamicDraw += (s, e) =>
            {
                // draw the mark in yellow at the section outline width
                e.Display.DrawPolyline(markArr, System.Drawing.Color.Yellow, ZSectionConduit.OutlineWidth);
                // mark the cursor only while it lies on a side of the line
                if (Math.Sign(ZSectionEngine.SideSign(mark, normal, e.CurrentPoint)) != 0)
                    e.Display.DrawPoint(e.CurrentPoint, PointStyle.X, 6, System.Drawing.Color.FromArgb(99, 0, 0));
            };
            var r = gp.Get();
            if (r != GetResult.Point) return 0;          // Cancel or Escape
            int sign = Math.Sign(ZSectionEngine.SideSign(mark, normal, gp.Point()));
            return sign != 0 ? sign : 1;                 // point on the line: keep default side
        }
    }
}
