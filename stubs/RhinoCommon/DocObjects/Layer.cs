// Stand-in for RhinoCommon: Rhino.DocObjects.Layer.
using System.Drawing;

namespace Rhino.DocObjects
{
    /// <summary>A layer. Layers read from a document's table are copies: changes take effect through LayerTable.Modify or CommitChanges.</summary>
    public class Layer
    {
        internal RhinoDoc _doc;

        public Layer() { }

        internal Layer Copy() => (Layer)MemberwiseClone();

        public string Name { get; set; } = "";
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public Guid ParentLayerId { get; set; }
        public Color Color { get; set; } = Color.Black;
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public bool IsDeleted { get; internal set; }

        /// <summary>Names of this layer and its parents joined by "::", root first.</summary>
        public string FullPath
        {
            get
            {
                var names = new List<string> { Name };
                var seen = new HashSet<Guid> { Id };
                var parentId = ParentLayerId;
                while (_doc != null && parentId != Guid.Empty && seen.Add(parentId))
                {
                    var p = _doc.Layers.FindId(parentId);
                    if (p == null) break;
                    names.Insert(0, p.Name);
                    parentId = p.ParentLayerId;
                }
                return string.Join("::", names);
            }
        }

        /// <summary>Direct child layers in index order, or null when there are none.</summary>
        public Layer[] GetChildren()
        {
            if (_doc == null) return null;
            var kids = _doc.Layers.Where(l => !l.IsDeleted && l.ParentLayerId == Id).ToArray();
            return kids.Length == 0 ? null : kids;
        }


        public override string ToString() => FullPath;
    }
}
