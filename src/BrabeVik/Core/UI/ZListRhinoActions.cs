using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>
    /// Viewport actions of the analysis lists: select the rows' Rhino objects and frame them.
    /// </summary>
    public static class ZListRhinoActions
    {
        /// <summary>Replaces Rhino's selection with the items' objects (items without an object id
        /// are framed only) and, when <paramref name="zoom"/> is set, zooms the active viewport to
        /// the union of the items' boxes.</summary>
        public static void SelectAndZoom(RhinoDoc doc, IEnumerable<(Guid? id, BoundingBox box)> items, bool zoom)
        {
            doc.Objects.UnselectAll();
            var bbox = BoundingBox.Empty;
            foreach (var (id, box) in items)
            {
                if (id is { } objId) doc.Objects.Select(objId, true);
                if (box.IsValid) bbox.Union(box);
            }
            var vp = doc.Views.ActiveView?.ActiveViewport;
            if (zoom && vp != null && bbox.IsValid) vp.ZoomBoundingBox(bbox);
            doc.Views.Redraw();
        }
    }
}
