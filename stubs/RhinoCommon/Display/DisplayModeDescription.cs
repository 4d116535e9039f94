// Stand-in for RhinoCommon: Rhino.Display.DisplayModeDescription (the application's registry of display modes) and DisplayPipelineAttributes.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Rhino.Display
{
    public class DisplayPipelineAttributes
    {
        public enum LightingSchema { None = 0, DefaultLighting = 1, SceneLighting = 2, CustomLighting = 3, AmbientOcclusion = 4 }

        public string EnglishName { get; set; }
        public bool ShadingEnabled { get; set; }
        public LightingSchema LightingScheme { get; set; }
        /// <summary>Shadows shown by the mode; CastShadows and ShadowsOn are the same switch here.</summary>
        public bool CastShadows { get; set; }
        public bool ShadowsOn { get => CastShadows; set => CastShadows = value; }
        public int ShadowMemoryUsage { get; set; } = 1024;
        public int ShadowIntensity { get; set; } = 50;
        public System.Drawing.Color ShadowColor { get; set; } = System.Drawing.Color.Black;

        internal DisplayPipelineAttributes Copy() => (DisplayPipelineAttributes)MemberwiseClone();
    }

    public class DisplayModeDescription
    {
        static readonly List<DisplayModeDescription> _modes = new List<DisplayModeDescription>();

        DisplayModeDescription(Guid id, DisplayPipelineAttributes attributes) { Id = id; DisplayAttributes = attributes; }

        public Guid Id { get; }
        public DisplayPipelineAttributes DisplayAttributes { get; }
        public string EnglishName { get => DisplayAttributes.EnglishName; set => DisplayAttributes.EnglishName = value; }
        public override string ToString() => EnglishName;

        DisplayModeDescription Copy() => new DisplayModeDescription(Id, DisplayAttributes.Copy());

        // Rhino's standard modes; their ids are derived from their names.
        static DisplayModeDescription()
        {
            Seed("Wireframe", false, DisplayPipelineAttributes.LightingSchema.None, false);
            Seed("Shaded", true, DisplayPipelineAttributes.LightingSchema.DefaultLighting, false);
            Seed("Rendered", true, DisplayPipelineAttributes.LightingSchema.SceneLighting, true);
            Seed("Ghosted", true, DisplayPipelineAttributes.LightingSchema.DefaultLighting, false);
            Seed("Technical", true, DisplayPipelineAttributes.LightingSchema.DefaultLighting, false);
            Seed("Arctic", true, DisplayPipelineAttributes.LightingSchema.CustomLighting, true);
        }

        static void Seed(string name, bool shaded, DisplayPipelineAttributes.LightingSchema lighting, bool shadows)
            => _modes.Add(new DisplayModeDescription(IdFromName(name), new DisplayPipelineAttributes { EnglishName = name, ShadingEnabled = shaded, LightingScheme = lighting, CastShadows = shadows }));

        /// <summary>
        /// The built-in mode ids here are hashes of their names, unlike Rhino, whose built-in modes
        /// have fixed ids of their own. Code that compares against WireframeId and the other id
        /// properties works the same, but an id copied from Rhino will not match any mode here.
        /// </summary>
        static Guid IdFromName(string name) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes("Rhino display mode " + name)));

        public static Guid WireframeId => IdFromName("Wireframe");
        public static Guid ShadedId => IdFromName("Shaded");
        public static Guid RenderedId => IdFromName("Rendered");
        public static Guid GhostedId => IdFromName("Ghosted");
        public static Guid TechId => IdFromName("Technical");
        public static Guid ArcticId => IdFromName("Arctic");

        public static DisplayModeDescription GetDisplayMode(Guid id) => _modes.FirstOrDefault(m => m.Id == id)?.Copy();

        public static DisplayModeDescription FindByName(string englishName)
            => _modes.FirstOrDefault(m => string.Equals(m.EnglishName, englishName, StringComparison.OrdinalIgnoreCase))?.Copy();

        /// <summary>Registers a copy of an existing mode under a new name; returns the new id, or Guid.Empty.</summary>
        public static Guid CopyDisplayMode(Guid id, string name)
        {
            var src = _modes.FirstOrDefault(m => m.Id == id);
            if (src == null || string.IsNullOrWhiteSpace(name)) return Guid.Empty;
            var copy = new DisplayModeDescription(Guid.NewGuid(), src.DisplayAttributes.Copy());
            copy.EnglishName = name;
            _modes.Add(copy);
            return copy.Id;
        }

        /// <summary>Writes the changed attributes back into the registry.</summary>
        public static bool UpdateDisplayMode(DisplayModeDescription displayMode)
        {
            if (displayMode == null) return false;
            int i = _modes.FindIndex(m => m.Id == displayMode.Id);
            if (i < 0) return false;
            _modes[i] = displayMode.Copy();
            return true;
        }

        public static bool DeleteDisplayMode(Guid id)
        {
            if (IsStandard(id)) return false;
            return _modes.RemoveAll(m => m.Id == id) > 0;
        }

        static bool IsStandard(Guid id) => id == WireframeId || id == ShadedId || id == RenderedId || id == GhostedId || id == TechId || id == ArcticId;

        /// <summary>Reads a display mode .ini ([DisplayMode\{id}] section with Name= and attribute keys) and registers it;
        /// returns its id, or Guid.Empty when the file is missing or holds no named mode.</summary>
        public static Guid ImportFromFile(string filename)
        {
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename)) return Guid.Empty;
            Guid id = Guid.Empty;
            var attrs = new DisplayPipelineAttributes { ShadingEnabled = true, LightingScheme = DisplayPipelineAttributes.LightingSchema.DefaultLighting };
            foreach (var raw in File.ReadAllLines(filename))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    var sec = line.Substring(1, line.Length - 2);
                    int slash = sec.LastIndexOf('\\');
                    if (id == Guid.Empty && sec.StartsWith("DisplayMode", StringComparison.OrdinalIgnoreCase) && slash >= 0)
                        Guid.TryParse(sec.Substring(slash + 1).Trim('{', '}'), out id);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim(), val = line.Substring(eq + 1).Trim();
                switch (key.ToLowerInvariant())
                {
                    case "name": case "englishname": if (attrs.EnglishName == null) attrs.EnglishName = val; break;
                    case "shadingenabled": case "shadesurface": attrs.ShadingEnabled = IniBool(val); break;
                    case "lightingscheme": case "lightingschema":
                        if (int.TryParse(val, out int ls)) attrs.LightingScheme = (DisplayPipelineAttributes.LightingSchema)ls;
                        else if (Enum.TryParse(val, true, out DisplayPipelineAttributes.LightingSchema e)) attrs.LightingScheme = e;
                        break;
                    case "castshadows": case "shadowson": attrs.CastShadows = IniBool(val); break;
                    case "shadowmemoryusage": if (int.TryParse(val, out int mu)) attrs.ShadowMemoryUsage = mu; break;
                    case "shadowintensity": if (int.TryParse(val, out int si)) attrs.ShadowIntensity = si; break;
                    case "shadowcolor":
                        var c = val.Split(',').Select(s => int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : -1).ToArray();
                        if (c.Length == 3 && c.All(v => v >= 0 && v <= 255)) attrs.ShadowColor = System.Drawing.Color.FromArgb(c[0], c[1], c[2]);
                        break;
                }
            }
            if (string.IsNullOrWhiteSpace(attrs.EnglishName)) return Guid.Empty;
            if (id == Guid.Empty || _modes.Any(m => m.Id == id)) id = Guid.NewGuid();
            _modes.Add(new DisplayModeDescription(id, attrs));
            return id;
        }

        static bool IniBool(string v) => v.Equals("y", StringComparison.OrdinalIgnoreCase) || v.Equals("yes", StringComparison.OrdinalIgnoreCase)
                                         || v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1";
    }
}
