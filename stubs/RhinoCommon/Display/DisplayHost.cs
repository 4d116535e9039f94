// Stand-in only (not RhinoCommon): Rhino.Display.DisplayHost, the host's redraw. It runs the enabled conduits into a recording DisplayPipeline per view and keeps the frame.
using System.Runtime.CompilerServices;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino.Display
{
    public static class DisplayHost
    {
        static readonly ConditionalWeakTable<RhinoDoc, ViewTable> _tables = new ConditionalWeakTable<RhinoDoc, ViewTable>();
        static DisplayPipeline _lastFrame;

        internal static void Register(RhinoDoc doc, ViewTable table)
        {
            if (doc != null) _tables.AddOrUpdate(doc, table);
        }

        internal static ViewTable TableOf(RhinoDoc doc) => doc != null && _tables.TryGetValue(doc, out var t) ? t : null;

        /// <summary>If any view of the document is marked dirty (and redraw is enabled), draws every view once:
        /// each enabled conduit's CalculateBoundingBox, PreDrawObjects, ObjectCulling and PreDrawObject per visible object,
        /// PostDrawObjects, DrawForeground, DrawOverlay, in that order. Keeps the active view's frame. True if it drew.</summary>
        public static bool DrawIfDirty(RhinoDoc doc)
        {
            var table = TableOf(doc);
            if (table == null || !table.RedrawEnabled || !table.Views.Any(v => v.Dirty)) return false;
            DisplayPipeline activeFrame = null, lastDrawn = null;
            foreach (var view in table.Views.ToArray())
            {
                view.Dirty = false;
                var frame = Draw(doc, view.ActiveViewport);
                view.LastFrame = frame;
                lastDrawn = frame;
                if (view == table.ActiveView) activeFrame = frame;
            }
            _lastFrame = activeFrame ?? lastDrawn;
            foreach (var view in table.Views)
                if (view.LastFrame != null && view.LastFrame != _lastFrame) _lastFrame.AdoptErrors(view.LastFrame);
            return true;
        }

        /// <summary>What the conduits drew on the last redraw (the active view): per kind a count, then every text, dot and HUD row, one per line.</summary>
        public static string DescribeLastFrame() => _lastFrame == null ? "no frame drawn\n" : _lastFrame.Describe();

        static DisplayPipeline Draw(RhinoDoc doc, RhinoViewport vp)
        {
            var dp = new DisplayPipeline(vp);
            var conduits = DisplayConduit.EnabledConduits;
            var bbox = new CalculateBoundingBoxEventArgs(dp, vp, doc);
            Each(dp, conduits, c => c.CallCalculateBoundingBox(bbox));
            var e = new DrawEventArgs(dp, vp, doc);
            Each(dp, conduits, c => c.CallPreDrawObjects(e));
            foreach (var obj in VisibleObjects(doc))
            {
                var cull = new CullObjectEventArgs(dp, vp, doc, obj);
                Each(dp, conduits, c => c.CallObjectCulling(cull));
                if (cull.CullObject) continue;
                var oe = new DrawObjectEventArgs(dp, vp, doc, obj);
                Each(dp, conduits, c => c.CallPreDrawObject(oe));
                if (oe.DrawObject) dp.RecordKind("(document object)");
            }
            Each(dp, conduits, c => c.CallPostDrawObjects(e));
            Each(dp, conduits, c => c.CallDrawForeground(e));
            Each(dp, conduits, c => c.CallDrawOverlay(e));
            return dp;
        }

        // A conduit that throws is reported in the frame, as Rhino reports it, and the others go on.
        static void Each(DisplayPipeline dp, DisplayConduit[] conduits, Action<DisplayConduit> call)
        {
            foreach (var c in conduits)
            {
                if (!c.Enabled) continue;
                try { call(c); }
                catch (Exception ex) { dp.RecordError(c.GetType().Name + ": " + ex.GetType().Name + ": " + ex.Message); }
            }
        }

        static IEnumerable<RhinoObject> VisibleObjects(RhinoDoc doc)
        {
            if (doc == null) yield break;
            foreach (RhinoObject obj in doc.Objects)
                if (obj != null && obj.Visible) yield return obj;
        }

        /// <summary>Box of the document's visible objects and of what the enabled conduits add for zoom extents.</summary>
        internal static BoundingBox ExtentsOf(RhinoDoc doc, RhinoViewport vp)
        {
            var box = BoundingBox.Empty;
            foreach (var obj in VisibleObjects(doc))
            {
                var b = obj.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
                if (b.IsValid) box = box.IsValid ? BoundingBox.Union(box, b) : b;
            }
            var dp = new DisplayPipeline(vp);
            var e = new CalculateBoundingBoxEventArgs(dp, vp, doc);
            Each(dp, DisplayConduit.EnabledConduits, c => c.CallCalculateBoundingBoxZoomExtents(e));
            if (e.BoundingBox.IsValid) box = box.IsValid ? BoundingBox.Union(box, e.BoundingBox) : e.BoundingBox;
            return box;
        }
    }
}
