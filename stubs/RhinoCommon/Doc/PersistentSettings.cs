// Stand-in for RhinoCommon: Rhino.PersistentSettings (a plug-in's settings; kept in memory for the run, read from and written to Rhino's settings file).
using System.Globalization;
using System.Xml.Linq;

namespace Rhino
{
    /// <summary>Named values kept as invariant-culture text, as Rhino keeps them; Get*(key, default) gives the default for a missing key.</summary>
    public class PersistentSettings
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>For the plug-in machinery (PlugIn.Settings): an empty settings store.</summary>
        internal PersistentSettings() { }

        void Set(string key, string text) { if (key != null) _values[key] = text; }
        bool Raw(string key, out string text) { text = null; return key != null && _values.TryGetValue(key, out text); }

        /// <summary>For the plug-in machinery: the entries of a settings file in Rhino's form
        /// (&lt;settings id="2.0"&gt;&lt;settings&gt;&lt;entry key="..."&gt;text&lt;/entry&gt;...); none when the file is missing.</summary>
        internal void Read(string file)
        {
            if (!File.Exists(file)) return;
            foreach (var e in XDocument.Load(file).Descendants("entry")) Set((string)e.Attribute("key"), e.Value);
        }

        internal void Write(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var entries = _values.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => new XElement("entry", new XAttribute("key", kv.Key), kv.Value));
            new XDocument(new XElement("settings", new XAttribute("id", "2.0"), new XElement("settings", entries))).Save(file);
        }

        public void SetString(string key, string value) => Set(key, value ?? "");
        public void SetBool(string key, bool value) => Set(key, value ? "true" : "false");
        public void SetInteger(string key, int value) => Set(key, value.ToString(Inv));
        public void SetDouble(string key, double value) => Set(key, value.ToString("R", Inv));

        public bool TryGetString(string key, out string value) => Raw(key, out value);
        public bool TryGetBool(string key, out bool value)
        {
            value = false;
            if (!Raw(key, out var t)) return false;
            if (bool.TryParse(t, out value)) return true;
            if (int.TryParse(t, NumberStyles.Integer, Inv, out var i)) { value = i != 0; return true; }
            return false;
        }
        public bool TryGetInteger(string key, out int value) { value = 0; return Raw(key, out var t) && int.TryParse(t, NumberStyles.Integer, Inv, out value); }
        public bool TryGetDouble(string key, out double value) { value = 0; return Raw(key, out var t) && double.TryParse(t, NumberStyles.Float, Inv, out value); }

        public string GetString(string key, string defaultValue) => TryGetString(key, out var v) ? v : defaultValue;
        public bool GetBool(string key, bool defaultValue) => TryGetBool(key, out var v) ? v : defaultValue;
        public int GetInteger(string key, int defaultValue) => TryGetInteger(key, out var v) ? v : defaultValue;
        public double GetDouble(string key, double defaultValue) => TryGetDouble(key, out var v) ? v : defaultValue;
    }
}
