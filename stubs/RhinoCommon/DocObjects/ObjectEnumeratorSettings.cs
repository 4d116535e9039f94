// Stand-in for RhinoCommon: Rhino.DocObjects.ObjectEnumeratorSettings (filters for ObjectTable.GetObjectList).
namespace Rhino.DocObjects
{
    /// <summary>Defaults as in Rhino: normal and locked objects, active and reference, no hidden, deleted, lights or grips, any type.</summary>
    public partial class ObjectEnumeratorSettings
    {
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool DeletedObjects { get; set; }
        public bool ActiveObjects { get; set; } = true;
        public bool ReferenceObjects { get; set; } = true;
        public bool IdefObjects { get; set; }
        public bool IncludeLights { get; set; }
        public bool IncludeGrips { get; set; }
        public bool IncludePhantoms { get; set; }
        public bool SelectedObjectsFilter { get; set; }
        public bool VisibleFilter { get; set; }
        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.None;
        public Type ClassTypeFilter { get; set; }
        public int LayerIndexFilter { get; set; } = -1;
        public string NameFilter { get; set; }
    }
}
