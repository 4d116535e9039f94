// Stand-in for RhinoCommon: Rhino.DocObjects.Tables.LayerTable and LayerTableEventArgs.
using System.Collections;
using System.Drawing;

namespace Rhino.DocObjects.Tables
{
    public enum LayerTableEventType { Added = 0, Deleted = 1, Undeleted = 2, Modified = 3, Sorted = 4, Current = 5 }

    public class LayerTableEventArgs : EventArgs
    {
        internal LayerTableEventArgs(RhinoDoc doc, LayerTableEventType type, int index, Layer oldState, Layer newState)
        { Document = doc; EventType = type; LayerIndex = index; OldState = oldState; NewState = newState; }
        public RhinoDoc Document { get; }
        public LayerTableEventType EventType { get; }
        public int LayerIndex { get; }
        public Layer OldState { get; }
        public Layer NewState { get; }
    }

    /// <summary>The document's layers by index (deleted layers keep their slot).</summary>
    public sealed class LayerTable : IEnumerable<Layer>
    {
        readonly RhinoDoc _doc;
        readonly List<Layer> _layers = new List<Layer>();
        int _current;

        internal LayerTable(RhinoDoc doc)
        {
            _doc = doc;
            AddCore(new Layer { Name = "Default", Color = Color.Black });
            _current = 0;
        }

        public int Count => _layers.Count;

        /// <summary>A copy of the layer at the index (Rhino hands out layer references that need Modify/CommitChanges).</summary>
        public Layer this[int index] => index >= 0 && index < _layers.Count ? Snapshot(_layers[index]) : throw new IndexOutOfRangeException();

        Layer Snapshot(Layer l) { var c = l.Copy(); c._doc = _doc; return c; }

        /// <summary>The stored layer (not a copy), for the other tables.</summary>
        internal Layer LayerAt(int index) => index >= 0 && index < _layers.Count ? _layers[index] : null;

        internal bool IsLayerVisibleAt(int index)
        {
            var l = LayerAt(index);
            for (int guard = 0; l != null && guard < 256; guard++)
            {
                if (!l.IsVisible) return false;
                if (l.ParentLayerId == Guid.Empty) return true;
                l = _layers.FirstOrDefault(p => p.Id == l.ParentLayerId);
            }
            return true;
        }

        internal bool IsLayerLockedAt(int index)
        {
            var l = LayerAt(index);
            for (int guard = 0; l != null && guard < 256; guard++)
            {
                if (l.IsLocked) return true;
                if (l.ParentLayerId == Guid.Empty) return false;
                l = _layers.FirstOrDefault(p => p.Id == l.ParentLayerId);
            }
            return false;
        }

        public int CurrentLayerIndex => _current;

        /// <summary>Makes the layer current (new objects go on it); false for a deleted or missing layer.</summary>
        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            var l = LayerAt(layerIndex);
            if (l == null || l.IsDeleted) return false;
            _current = layerIndex;
            RhinoDoc.RaiseLayerTableEvent(new LayerTableEventArgs(_doc, LayerTableEventType.Current, layerIndex, null, Snapshot(l)));
            return true;
        }

        static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        static bool IsValidName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name != name.Trim()) return false;
            if (name.Contains("::")) return false;
            return name.IndexOfAny(new[] { '\r', '\n', '\t' }) < 0;
        }

        int AddCore(Layer layer)
        {
            var l = layer.Copy();
            l._doc = _doc;
            l.Index = _layers.Count;
            l.IsDeleted = false;
            if (l.Id == Guid.Empty || _layers.Any(x => x.Id == l.Id)) l.Id = Guid.NewGuid();
            _layers.Add(l);
            return l.Index;
        }

        /// <summary>Adds a copy of the layer; -1 when the name is not valid, the parent is missing or a sibling has that name.</summary>
        public int Add(Layer layer)
        {
            if (layer == null || !IsValidName(layer.Name)) return -1;
            if (layer.ParentLayerId != Guid.Empty && FindId(layer.ParentLayerId) == null) return -1;
            if (_layers.Any(x => !x.IsDeleted && x.ParentLayerId == layer.ParentLayerId && SameName(x.Name, layer.Name))) return -1;
            int index = AddCore(layer);
            _doc.RecordUndo(() => DeleteCore(index, true));
            RhinoDoc.RaiseLayerTableEvent(new LayerTableEventArgs(_doc, LayerTableEventType.Added, index, null, Snapshot(_layers[index])));
            return index;
        }


        /// <summary>First non-deleted layer with this short name.</summary>
        public Layer FindName(string layerName)
        {
            var l = _layers.FirstOrDefault(x => !x.IsDeleted && SameName(x.Name, layerName));
            return l == null ? null : Snapshot(l);
        }

        /// <summary>Index of the layer whose full path ("Parent::Child") matches, or notFoundReturnValue.</summary>
        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            if (string.IsNullOrEmpty(layerPath)) return notFoundReturnValue;
            foreach (var l in _layers)
                if (!l.IsDeleted && SameName(l.FullPath, layerPath)) return l.Index;
            return notFoundReturnValue;
        }

        public Layer FindIndex(int index) => index >= 0 && index < _layers.Count ? Snapshot(_layers[index]) : null;

        public Layer FindId(Guid layerId)
        {
            var l = _layers.FirstOrDefault(x => x.Id == layerId && !x.IsDeleted);
            return l == null ? null : Snapshot(l);
        }

        /// <summary>Copies the settings of newSettings into the layer at layerIndex (its index and id are kept).</summary>
        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            // The quiet argument is ignored here, and a refused change only returns false. In
            // Rhino, quiet set to false lets an illegal change show a message box.
            var cur = LayerAt(layerIndex);
            if (newSettings == null || cur == null || cur.IsDeleted) return false;
            if (!IsValidName(newSettings.Name)) return false;
            if (newSettings.ParentLayerId == cur.Id) return false;
            if (_layers.Any(x => x != cur && !x.IsDeleted && x.ParentLayerId == newSettings.ParentLayerId && SameName(x.Name, newSettings.Name))) return false;
            if (layerIndex == _current && (!newSettings.IsVisible || newSettings.IsLocked)) return false;
            var old = Snapshot(cur);
            var l = newSettings.Copy();
            l._doc = _doc; l.Index = layerIndex; l.Id = cur.Id; l.IsDeleted = false;
            _layers[layerIndex] = l;
            _doc.RecordUndo(() => { _layers[layerIndex] = old.Copy(); });
            RhinoDoc.RaiseLayerTableEvent(new LayerTableEventArgs(_doc, LayerTableEventType.Modified, layerIndex, old, Snapshot(l)));
            return true;
        }


        /// <summary>Deletes a layer and its sub-layers. Refused for the current layer and for layers (or sub-layers) that still hold objects.</summary>
        public bool Delete(int layerIndex, bool quiet)
        {
            var l = LayerAt(layerIndex);
            if (l == null || l.IsDeleted) return false;
            var doomed = new List<Layer> { l };
            for (int i = 0; i < doomed.Count; i++)
                doomed.AddRange(_layers.Where(x => !x.IsDeleted && x.ParentLayerId == doomed[i].Id && !doomed.Contains(x)));
            if (doomed.Any(x => x.Index == _current)) return false;
            if (doomed.Any(x => _doc.Objects.HasObjectsOnLayer(x.Index))) return false;
            foreach (var x in doomed.AsEnumerable().Reverse()) DeleteCore(x.Index, quiet);
            return true;
        }


        void DeleteCore(int index, bool quiet)
        {
            var l = LayerAt(index);
            if (l == null || l.IsDeleted) return;
            var old = Snapshot(l);
            l.IsDeleted = true;
            _doc.RecordUndo(() => Undelete(index));
            RhinoDoc.RaiseLayerTableEvent(new LayerTableEventArgs(_doc, LayerTableEventType.Deleted, index, old, Snapshot(l)));
        }

        /// <summary>
        /// This method is internal in this stub and is reached only through undo of a delete.
        /// RhinoCommon's LayerTable exposes Undelete as a public method.
        /// </summary>
        internal bool Undelete(int layerIndex)
        {
            var l = LayerAt(layerIndex);
            if (l == null || !l.IsDeleted) return false;
            l.IsDeleted = false;
            RhinoDoc.RaiseLayerTableEvent(new LayerTableEventArgs(_doc, LayerTableEventType.Undeleted, layerIndex, null, Snapshot(l)));
            return true;
        }

        public IEnumerator<Layer> GetEnumerator()
        {
            for (int i = 0; i < _layers.Count; i++) yield return Snapshot(_layers[i]);
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
