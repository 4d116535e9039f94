// Stand-in for RhinoCommon: Rhino.DocObjects.Tables.DimStyleTable (annotation styles).
using System.Collections;

namespace Rhino.DocObjects.Tables
{
    /// <summary>Annotation styles by index; a new document has the style "Default", which is current.</summary>
    public sealed class DimStyleTable : IEnumerable<DimensionStyle>
    {
        readonly RhinoDoc _doc;
        readonly List<DimensionStyle> _styles = new List<DimensionStyle>();

        internal DimStyleTable(RhinoDoc doc)
        {
            _doc = doc;
            AddCore(new DimensionStyle { Name = "Default" });
        }

        public int Count => _styles.Count;
        public DimensionStyle this[int index] => index >= 0 && index < _styles.Count ? _styles[index].Copy() : throw new IndexOutOfRangeException();

        public DimensionStyle Current => _styles[0].Copy();

        static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        bool NameTaken(string name, DimensionStyle except) => _styles.Any(s => s != except && !s.IsDeleted && SameName(s.Name, name));

        int AddCore(DimensionStyle style)
        {
            var s = style.Copy();
            s.Index = _styles.Count;
            s.IsDeleted = false;
            if (s.Id == Guid.Empty || _styles.Any(x => x.Id == s.Id)) s.Id = Guid.NewGuid();
            _styles.Add(s);
            return s.Index;
        }

        /// <summary>Adds a copy of the style (not made current; reference styles are not kept apart here); -1 when its name is empty or taken.</summary>
        public int Add(DimensionStyle dimstyle, bool reference)
        {
            if (dimstyle == null || string.IsNullOrWhiteSpace(dimstyle.Name) || NameTaken(dimstyle.Name, null)) return -1;
            int index = AddCore(dimstyle);
            _doc.RecordUndo(() => _styles[index].IsDeleted = true);
            return index;
        }

        /// <summary>Copies the settings into the style at the index (its id and index are kept); false for a name another style has.</summary>
        public bool Modify(DimensionStyle newSettings, int dimstyleIndex, bool quiet)
        {
            if (newSettings == null || dimstyleIndex < 0 || dimstyleIndex >= _styles.Count) return false;
            var cur = _styles[dimstyleIndex];
            if (cur.IsDeleted || string.IsNullOrWhiteSpace(newSettings.Name) || NameTaken(newSettings.Name, cur)) return false;
            var s = newSettings.Copy();
            s.Id = cur.Id; s.Index = dimstyleIndex; s.IsDeleted = false;
            _styles[dimstyleIndex] = s;
            _doc.RecordUndo(() => _styles[dimstyleIndex] = cur);
            return true;
        }

        public DimensionStyle Find(Guid id, bool ignoreDeleted) => _styles.FirstOrDefault(s => s.Id == id && (!ignoreDeleted || !s.IsDeleted))?.Copy();

        public IEnumerator<DimensionStyle> GetEnumerator() => _styles.Select(s => s.Copy()).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
