// Stand-in for RhinoCommon: Rhino.DocObjects.Tables HatchPatternTable, LinetypeTable, StringTable and LightTable.
using System.Collections;
using Rhino.Render;

namespace Rhino.DocObjects.Tables
{
    /// <summary>Hatch patterns by index; a new document has "Solid" (current).</summary>
    public sealed class HatchPatternTable : IEnumerable<HatchPattern>
    {
        readonly RhinoDoc _doc;
        readonly List<HatchPattern> _items = new List<HatchPattern>();
        internal HatchPatternTable(RhinoDoc doc) { _doc = doc; AddCore(HatchPattern.Defaults.Solid); }

        public int CurrentHatchPatternIndex { get; set; }

        int AddCore(HatchPattern p)
        {
            var c = p.Copy();
            c.Index = _items.Count; c.IsDeleted = false;
            if (_items.Any(x => x.Id == c.Id)) c.Id = Guid.NewGuid();
            _items.Add(c);
            return c.Index;
        }

        /// <summary>Adds a copy; -1 when the name is empty or taken.</summary>
        public int Add(HatchPattern pattern)
        {
            if (pattern == null || string.IsNullOrWhiteSpace(pattern.Name) || FindName(pattern.Name) != null) return -1;
            int index = AddCore(pattern);
            _doc.RecordUndo(() => _items[index].IsDeleted = true);
            return index;
        }

        public HatchPattern FindName(string name) => _items.FirstOrDefault(p => !p.IsDeleted && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Copy();

        public IEnumerator<HatchPattern> GetEnumerator() => _items.Select(p => p.Copy()).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Linetypes by index; "Continuous" is index -1 and not in the table. A new document has the common dashed patterns.</summary>
    public sealed class LinetypeTable : IEnumerable<Linetype>
    {
        readonly List<Linetype> _items = new List<Linetype>();
        internal LinetypeTable(RhinoDoc doc)
        {
            // The linetypes of Rhino's default model templates (lengths in millimetres).
            AddCore("Border", 12, -3, 12, -3, 1, -3);
            AddCore("Center", 32, -6, 6, -6);
            AddCore("DashDot", 12, -3, 1, -3);
            AddCore("Dashed", 6, -3);
            AddCore("Dots", 1, -2);
            AddCore("Hidden", 3, -1.5);
        }

        void AddCore(string name, params double[] segments)
        {
            _items.Add(new Linetype { Name = name, Index = _items.Count, Segments = segments.ToList() });
        }

        /// <summary>Index of the linetype with this name ("Continuous" is -1), or -1 when there is none.</summary>
        public int Find(string name) => _items.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase))?.Index ?? -1;

        public IEnumerator<Linetype> GetEnumerator() => _items.Select(l => l.Copy()).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The document's text entries. A section/entry pair is stored as the key "section\entry".</summary>
    public sealed class StringTable
    {
        readonly List<KeyValuePair<string, string>> _items = new List<KeyValuePair<string, string>>();
        internal StringTable(RhinoDoc doc) { }

        static string Key(string section, string entry) => section + "\\" + entry;
        int IndexOf(string key) => _items.FindIndex(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase));

        /// <summary>Sets the value; returns the previous value or null. A null value removes the entry.</summary>
        public string SetString(string section, string entry, string value)
        {
            var key = Key(section, entry);
            if (string.IsNullOrEmpty(section) || entry == null) return null;
            int i = IndexOf(key);
            string previous = i >= 0 ? _items[i].Value : null;
            if (value == null) { if (i >= 0) _items.RemoveAt(i); }
            else if (i >= 0) _items[i] = new KeyValuePair<string, string>(_items[i].Key, value);
            else _items.Add(new KeyValuePair<string, string>(key, value));
            return previous;
        }

        public string GetValue(string section, string entry) { int i = IndexOf(Key(section, entry)); return i >= 0 ? _items[i].Value : null; }
    }

    /// <summary>The document's lights; here only the sun.</summary>
    public sealed class LightTable
    {
        internal LightTable(RhinoDoc doc) { Sun = new Sun(); }
        public Sun Sun { get; }
    }
}
