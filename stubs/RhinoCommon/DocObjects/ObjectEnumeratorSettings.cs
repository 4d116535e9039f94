// Stand-in for RhinoCommon: Rhino.DocObjects.ObjectEnumeratorSettings (filters for ObjectTable.GetObjectList).
namespace Rhino.DocObjects
{
    /// <summary>Defaults as in Rhino: normal and locked objects (not hidden or deleted), reference objects too, no lights or grips, any type.</summary>
    public class ObjectEnumeratorSettings
    {
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool DeletedObjects { get; set; }
        public bool ReferenceObjects { get; set; } = true;
        public bool IncludeLights { get; set; }
        public bool IncludeGrips { get; set; }
        public bool VisibleFilter { get; set; }
        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.None;
    }
}
