// Stand-in for RhinoCommon: Rhino.Collections.ArchivableDictionary (typed key/value store kept with objects and documents).
using System.Collections;
using Rhino.Geometry;

namespace Rhino.Collections
{
    public class ArchivableDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        readonly Dictionary<string, object> _items = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public ArchivableDictionary() { }

        public bool ContainsKey(string key) => key != null && _items.ContainsKey(key);
        public bool Remove(string key) => key != null && _items.Remove(key);

        /// <summary>Deep copy: nested dictionaries and arrays are copied.</summary>
        public ArchivableDictionary Clone()
        {
            var d = new ArchivableDictionary();
            foreach (var kv in _items) d._items[kv.Key] = CopyValue(kv.Value);
            return d;
        }
        static object CopyValue(object v) => v switch
        {
            ArchivableDictionary d => d.Clone(),
            GeometryBase g => g.Duplicate(),
            Array a => a.Clone(),
            _ => v,
        };

        bool SetObject(string key, object value)
        {
            if (key == null) return false;
            _items[key] = value;
            return true;
        }

        /// <summary>
        /// Only int, double, string, Point3d and Vector3d values can be set in this stub.
        /// RhinoCommon's ArchivableDictionary also has Set overloads for other types, such as bool
        /// and Guid.
        /// </summary>
        public bool Set(string key, int val) => SetObject(key, val);
        public bool Set(string key, double val) => SetObject(key, val);
        public bool Set(string key, string val) => SetObject(key, val);
        public bool Set(string key, Point3d val) => SetObject(key, val);
        public bool Set(string key, Vector3d val) => SetObject(key, val);

        bool TryGet<T>(string key, out T value)
        {
            if (key != null && _items.TryGetValue(key, out var v) && v is T t) { value = t; return true; }
            value = default; return false;
        }
        T Get<T>(string key, T defaultValue) => TryGet<T>(key, out var v) ? v : defaultValue;
        T GetRequired<T>(string key) => (T)_items[key];

        /// <summary>Numbers stored under one integral or floating type read back as another.</summary>
        bool TryGetNumber(string key, out double value)
        {
            value = 0;
            if (key == null || !_items.TryGetValue(key, out var v) || v == null) return false;
            switch (v)
            {
                case double d: value = d; return true;
                case float f: value = f; return true;
                case int i: value = i; return true;
                case long l: value = l; return true;
                case short s: value = s; return true;
                case byte b: value = b; return true;
                case uint u: value = u; return true;
                case decimal m: value = (double)m; return true;
                default: return false;
            }
        }

        public int GetInteger(string key, int defaultValue) => TryGetInteger(key, out var v) ? v : defaultValue;
        public double GetDouble(string key, double defaultValue) => TryGetNumber(key, out var v) ? v : defaultValue;
        public string GetString(string key) => GetRequired<string>(key);
        public string GetString(string key, string defaultValue) => Get(key, defaultValue);
        public Point3d GetPoint3d(string key, Point3d defaultValue) => Get(key, defaultValue);
        public Vector3d GetVector3d(string key, Vector3d defaultValue) => Get(key, defaultValue);

        public bool TryGetInteger(string key, out int value)
        {
            if (TryGet(key, out value)) return true;
            if (TryGetNumber(key, out var d) && d == Math.Floor(d) && d >= int.MinValue && d <= int.MaxValue) { value = (int)d; return true; }
            value = 0; return false;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
