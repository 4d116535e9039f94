// Stand-in for RhinoCommon: Rhino.DocObjects.ObjectAttributes and the attribute source enums.
using System.Collections.Specialized;
using System.Drawing;
using Rhino.Collections;

namespace Rhino.DocObjects
{
    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
    public enum ObjectLinetypeSource { LinetypeFromLayer = 0, LinetypeFromObject = 1, LinetypeFromParent = 3 }
    public enum ObjectPlotWeightSource { PlotWeightFromLayer = 0, PlotWeightFromObject = 1, PlotWeightFromParent = 3 }

    public class ObjectAttributes
    {
        Dictionary<string, string> _userStrings = new Dictionary<string, string>();
        List<int> _groups = new List<int>();
        ArchivableDictionary _userDictionary;

        public ObjectAttributes() { }

        public ObjectAttributes Duplicate()
        {
            var a = (ObjectAttributes)MemberwiseClone();
            a._userStrings = new Dictionary<string, string>(_userStrings);
            a._groups = new List<int>(_groups);
            a._userDictionary = _userDictionary?.Clone();
            return a;
        }

        public Guid ObjectId { get; set; }
        public string Name { get; set; } = "";
        public int LayerIndex { get; set; }
        public bool Visible { get; set; } = true;
        public ObjectMode Mode { get; set; } = ObjectMode.Normal;

        public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectPlotWeightSource PlotWeightSource { get; set; } = ObjectPlotWeightSource.PlotWeightFromLayer;
        public double PlotWeight { get; set; }
        public ObjectLinetypeSource LinetypeSource { get; set; } = ObjectLinetypeSource.LinetypeFromLayer;
        public int LinetypeIndex { get; set; } = -1;


        // ---- groups
        public int[] GetGroupList() => _groups.Count == 0 ? null : _groups.ToArray();
        public void AddToGroup(int groupIndex) { if (groupIndex >= 0 && !_groups.Contains(groupIndex)) _groups.Add(groupIndex); }
        public void RemoveFromAllGroups() => _groups.Clear();

        // ---- user strings (a null value removes the key)
        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (value == null) _userStrings.Remove(key); else _userStrings[key] = value;
            return true;
        }
        public string GetUserString(string key) => key != null && _userStrings.TryGetValue(key, out var v) ? v : null;
        public NameValueCollection GetUserStrings()
        {
            var c = new NameValueCollection();
            foreach (var kv in _userStrings) c[kv.Key] = kv.Value;
            return c;
        }

        public ArchivableDictionary UserDictionary => _userDictionary ??= new ArchivableDictionary();

        // ---- colours as drawn
        /// <summary>The colour the object is drawn in: its own colour or its layer's, per ColorSource (material colours fall back to the object colour, as the document has no materials here).</summary>
        public Color DrawColor(RhinoDoc document)
        {
            switch (ColorSource)
            {
                case ObjectColorSource.ColorFromObject:
                case ObjectColorSource.ColorFromMaterial: return ObjectColor;
                default: return document?.Layers.LayerAt(LayerIndex)?.Color ?? ObjectColor;
            }
        }
    }
}
