// Stand-in for RhinoCommon: Rhino.DocObjects.ObjectAttributes and the attribute source enums.
using System.Collections.Specialized;
using System.Drawing;
using Rhino.Collections;

namespace Rhino.DocObjects
{
    public enum ObjectLinetypeSource { LinetypeFromLayer = 0, LinetypeFromObject = 1, LinetypeFromParent = 3 }
    public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1, MaterialFromParent = 3 }
    public enum ObjectPlotColorSource { PlotColorFromLayer = 0, PlotColorFromObject = 1, PlotColorFromDisplay = 2, PlotColorFromParent = 3 }
    public enum ObjectPlotWeightSource { PlotWeightFromLayer = 0, PlotWeightFromObject = 1, PlotWeightFromParent = 3 }
    public enum ObjectDecoration { None = 0, StartArrowhead = 8, EndArrowhead = 16, BothArrowhead = 24 }
    public enum ActiveSpace { None = 0, ModelSpace = 1, PageSpace = 2 }

    public partial class ObjectAttributes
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
        public string Url { get; set; } = "";
        public int LayerIndex { get; set; }
        public bool Visible { get; set; } = true;
        public ObjectMode Mode { get; set; } = ObjectMode.Normal;
        public ActiveSpace Space { get; set; } = ActiveSpace.ModelSpace;
        public Guid ViewportId { get; set; }

        public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectPlotColorSource PlotColorSource { get; set; } = ObjectPlotColorSource.PlotColorFromLayer;
        public Color PlotColor { get; set; } = Color.Black;
        public ObjectPlotWeightSource PlotWeightSource { get; set; } = ObjectPlotWeightSource.PlotWeightFromLayer;
        public double PlotWeight { get; set; }
        public ObjectLinetypeSource LinetypeSource { get; set; } = ObjectLinetypeSource.LinetypeFromLayer;
        public int LinetypeIndex { get; set; } = -1;
        public ObjectMaterialSource MaterialSource { get; set; } = ObjectMaterialSource.MaterialFromLayer;
        public int MaterialIndex { get; set; } = -1;
        public ObjectDecoration ObjectDecoration { get; set; }
        public int WireDensity { get; set; } = 1;
        public bool CastsShadows { get; set; } = true;
        public bool ReceivesShadows { get; set; } = true;
        public int DisplayOrder { get; set; }

        public bool IsInstanceDefinitionObject => Mode == ObjectMode.InstanceDefinitionObject;

        // ---- groups
        public int GroupCount => _groups.Count;
        public int[] GetGroupList() => _groups.Count == 0 ? null : _groups.ToArray();
        public void AddToGroup(int groupIndex) { if (groupIndex >= 0 && !_groups.Contains(groupIndex)) _groups.Add(groupIndex); }
        public void RemoveFromGroup(int groupIndex) => _groups.Remove(groupIndex);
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
        public int UserStringCount => _userStrings.Count;
        public bool DeleteUserString(string key) => key != null && _userStrings.Remove(key);
        public void DeleteAllUserStrings() => _userStrings.Clear();

        public ArchivableDictionary UserDictionary => _userDictionary ??= new ArchivableDictionary();
        public bool HasUserData => _userStrings.Count > 0 || (_userDictionary != null && _userDictionary.Count > 0);

        // ---- colours as drawn
        /// <summary>The colour the object is drawn in: from its layer, itself, its material or its parent, per ColorSource.</summary>
        public Color DrawColor(RhinoDoc document) => DrawColor(document, Guid.Empty);
        public Color DrawColor(RhinoDoc document, Guid viewportId)
        {
            switch (ColorSource)
            {
                case ObjectColorSource.ColorFromObject: return ObjectColor;
                case ObjectColorSource.ColorFromMaterial:
                    {
                        int mi = MaterialSource == ObjectMaterialSource.MaterialFromObject ? MaterialIndex : document?.Layers.LayerAt(LayerIndex)?.RenderMaterialIndex ?? -1;
                        var m = document != null && mi >= 0 && mi < document.Materials.Count ? document.Materials[mi] : null;
                        return m?.DiffuseColor ?? ObjectColor;
                    }
                default:
                    return document?.Layers.LayerAt(LayerIndex)?.Color ?? ObjectColor;
            }
        }

        public Color ComputedPlotColor(RhinoDoc document) => PlotColorSource == ObjectPlotColorSource.PlotColorFromObject ? PlotColor : document?.Layers.LayerAt(LayerIndex)?.PlotColor ?? PlotColor;
        public double ComputedPlotWeight(RhinoDoc document) => PlotWeightSource == ObjectPlotWeightSource.PlotWeightFromObject ? PlotWeight : document?.Layers.LayerAt(LayerIndex)?.PlotWeight ?? PlotWeight;
    }
}
