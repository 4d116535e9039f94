using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>
    /// Create-or-reuse helpers for layers and block definitions, keyed by name so that repeated
    /// runs reuse what already exists.
    /// </summary>
    public static class ZLayers
    {
        public static readonly Color DefaultColor = Color.FromArgb(0x81, 0x01, 0x00);   // BrabeVik red

        /// <summary>
        /// An existing layer keeps its color unless forceColor is set and a color is given. If
        /// adding fails, the current layer index is returned, so the result is always a usable
        /// index.
        /// </summary>
        public static int EnsureToolLayer(RhinoDoc doc, string toolName, Color? color = null, bool forceColor = false)
        {
            var existing = doc.Layers.FindName(toolName);
            if (existing != null)
            {
                // ARGB values are compared because Color equality also compares names. A named
                // color and the same unnamed value would otherwise count as different and trigger
                // a needless Modify.
                if (forceColor && color.HasValue && existing.Color.ToArgb() != color.Value.ToArgb())
                {
                    existing.Color = color.Value;
                    doc.Layers.Modify(existing, existing.Index, quiet: true);
                }
                return existing.Index;
            }

            var toolLayer = new Layer
            {
                Name = toolName,
                Color = color ?? DefaultColor,
            };
            int idx = doc.Layers.Add(toolLayer);
            if (idx < 0) return doc.Layers.CurrentLayerIndex;
            return idx;
        }

        // Create-or-reuse a child layer with a specific color. If a child with the same
        // short name already exists under the parent, returns it — but only after updating
        // its color to keep everything consistent.
        public static int EnsureSubLayer(RhinoDoc doc, int parentIdx, string shortName, Color color)
        {
            var parent = doc.Layers[parentIdx];
            string path = parent.FullPath + "::" + shortName;
            // Passing -1 as the not-found value makes "missing" the only negative result.
            int existingIdx = doc.Layers.FindByFullPath(path, -1);
            if (existingIdx >= 0)
            {
                var existing = doc.Layers[existingIdx];
                if (existing.Color.ToArgb() != color.ToArgb())
                {
                    existing.Color = color;
                    doc.Layers.Modify(existing, existingIdx, quiet: true);
                }
                return existingIdx;
            }
            var child = new Layer { Name = shortName, ParentLayerId = parent.Id, Color = color };
            int idx = doc.Layers.Add(child);
            if (idx < 0) return parentIdx;   // safe fallback: parent layer
            return idx;
        }

        // Create-or-reuse a sub-layer; never forces a color on an existing one. The
        // supplied color applies only when creating a new one.
        public static int EnsureSubLayerPreserveColor(RhinoDoc doc, int parentIdx, string shortName, Color colorIfCreating)
        {
            var parent = doc.Layers[parentIdx];
            string path = parent.FullPath + "::" + shortName;
            int existingIdx = doc.Layers.FindByFullPath(path, -1);
            if (existingIdx >= 0) return existingIdx;
            var child = new Layer { Name = shortName, ParentLayerId = parent.Id, Color = colorIfCreating };
            int idx = doc.Layers.Add(child);
            // Same fallback as EnsureSubLayer: the parent index is returned if the child cannot be
            // added.
            if (idx < 0) return parentIdx;
            return idx;
        }

        // Create-or-reuse an instance definition with the given geometry. Returns the
        // definition index, or -1 on failure. Every piece of geometry gets the given color
        // as an object color and, when layerIndex >= 0, that layer.
        public static int EnsureBlock(RhinoDoc doc, string name, List<GeometryBase> template, Color color, int layerIndex = -1)
        {
            var existing = doc.InstanceDefinitions.Find(name);
            // A live definition is returned as-is, and the template, color and layer are ignored.
            // A deleted one with the same name falls through and a new definition is added.
            if (existing != null && !existing.IsDeleted) return existing.Index;

            var geoms = new List<GeometryBase>();
            var attrs = new List<ObjectAttributes>();
            foreach (var t in template)
            {
                // Null entries are skipped so that geoms and attrs stay paired one-to-one.
                if (t == null) continue;
                geoms.Add(t);
                var attr = new ObjectAttributes
                {
                    ColorSource = ObjectColorSource.ColorFromObject,
                    ObjectColor = color,
                };
                if (layerIndex >= 0) attr.LayerIndex = layerIndex;
                attrs.Add(attr);
            }
            // An empty or all-null template adds nothing.
            if (geoms.Count == 0) return -1;

            // The base point is the origin. A negative index from Add is passed through as
            // failure.
            return doc.InstanceDefinitions.Add(name, name + " block", Point3d.Origin, geoms, attrs);
        }

        // Brep convenience so we don't force callers to upcast.
        public static int EnsureBlock(RhinoDoc doc, string name, List<Brep> template, Color color, int layerIndex = -1)
            => EnsureBlock(doc, name, template.Cast<GeometryBase>().ToList(), color, layerIndex);

        // Purge the tool layer if empty.
        public static void PurgeIfEmpty(RhinoDoc doc, string toolName)
        {
            var layer = doc.Layers.FindName(toolName);
            if (layer == null || layer.IsDeleted) return;
            // The layer survives while it still has sub-layers or objects.
            var children = layer.GetChildren();
            if (children != null && children.Length > 0) return;
            var objects = doc.Objects.FindByLayer(layer);
            if (objects.Length > 0) return;
            doc.Layers.Delete(layer.Index, quiet: true);
        }
    }
}
