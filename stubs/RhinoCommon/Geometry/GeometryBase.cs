// Stand-in for RhinoCommon: Rhino.Geometry.GeometryBase, the base of every geometry class.
using Rhino.Collections;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract partial class GeometryBase : IDisposable
    {
        readonly Dictionary<string, string> _userStrings = new Dictionary<string, string>();

        /// <summary>Every concrete subclass overrides the three *Core members. Each copies itself (deep copy of its own data; the user strings are copied here).</summary>
        protected virtual GeometryBase DuplicateShallowCore() => throw new NotImplementedException(GetType().Name);

        /// <summary>Applies the transform to the geometry's own data.</summary>
        protected virtual bool TransformCore(Transform xform) => throw new NotImplementedException(GetType().Name);

        /// <summary>World-axis-aligned box of the geometry.</summary>
        protected virtual BoundingBox BoundingBoxCore() => throw new NotImplementedException(GetType().Name);

        public virtual ObjectType ObjectType => ObjectType.None;
        public virtual bool IsValid => true;
        public bool IsDocumentControlled => false;

        public GeometryBase Duplicate()
        {
            var copy = DuplicateShallowCore();
            foreach (var kv in _userStrings) copy._userStrings[kv.Key] = kv.Value;
            return copy;
        }

        public bool Transform(Transform xform) => TransformCore(xform);

        public BoundingBox GetBoundingBox(bool accurate) => BoundingBoxCore();
        public BoundingBox GetBoundingBox(Transform xform)
        {
            var copy = DuplicateShallowCore();
            copy.TransformCore(xform);
            return copy.BoundingBoxCore();
        }

        public bool SetUserString(string key, string value)
        {
            if (key == null) return false;
            if (value == null) _userStrings.Remove(key); else _userStrings[key] = value;
            return true;
        }
        public string GetUserString(string key) => key != null && _userStrings.TryGetValue(key, out var v) ? v : null;
        public System.Collections.Specialized.NameValueCollection GetUserStrings()
        {
            var c = new System.Collections.Specialized.NameValueCollection();
            foreach (var kv in _userStrings) c[kv.Key] = kv.Value;
            return c;
        }
        public int UserStringCount => _userStrings.Count;
        public bool DeleteUserString(string key) => _userStrings.Remove(key);
        public void DeleteAllUserStrings() => _userStrings.Clear();

        ArchivableDictionary _userDictionary;
        public ArchivableDictionary UserDictionary => _userDictionary ??= new ArchivableDictionary();

        public void Dispose() { }
    }
}
