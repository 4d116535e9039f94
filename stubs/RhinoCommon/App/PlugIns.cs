// Stand-in for RhinoCommon: Rhino.PlugIns.PlugIn (settings, load), PlugInLoadTime and LoadReturnCode.
namespace Rhino.PlugIns
{
    public abstract class PlugIn
    {
        // The settings live in memory for the run, one set per plug-in id, so a plug-in loaded again keeps them; the first load
        // reads them from the plug-in's settings file, and WriteSettings (the host, at exit) writes them back, as Rhino keeps them between starts.
        static readonly Dictionary<Guid, PersistentSettings> _settings = new Dictionary<Guid, PersistentSettings>();
        static readonly Dictionary<Guid, string> _files = new Dictionary<Guid, string>();

        protected PlugIn() { }

        /// <summary>The assembly's Guid attribute, as Rhino identifies a plug-in; else the type's GUID.</summary>
        public Guid Id
        {
            get
            {
                var a = (System.Runtime.InteropServices.GuidAttribute)Attribute.GetCustomAttribute(
                    GetType().Assembly, typeof(System.Runtime.InteropServices.GuidAttribute));
                return a != null && Guid.TryParse(a.Value, out var g) ? g : GetType().GUID;
            }
        }

        public PersistentSettings Settings
        {
            get
            {
                lock (_settings)
                {
                    if (!_settings.TryGetValue(Id, out var s))
                        _settings[Id] = s = NewSettings();
                    return s;
                }
            }
        }

        static PersistentSettings NewSettings() => new PersistentSettings();

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>Reads the settings file (the first time), then runs OnLoad. The file is Rhino's, under the per-user folder:
        /// McNeel/Rhinoceros/8.0/Plug-ins/&lt;assembly&gt; (&lt;id&gt;)/settings/settings-Scheme__Default.xml.</summary>
        internal LoadReturnCode Load(string settingsFolder, ref string errorMessage)
        {
            lock (_settings)
                if (!_files.ContainsKey(Id))
                {
                    _files[Id] = Path.Combine(settingsFolder, "McNeel", "Rhinoceros", "8.0", "Plug-ins", $"{GetType().Assembly.GetName().Name} ({Id})", "settings", "settings-Scheme__Default.xml");
                    Settings.Read(_files[Id]);
                }
            return OnLoad(ref errorMessage);
        }

        /// <summary>Writes the settings of every loaded plug-in to its settings file.</summary>
        internal static void WriteSettings()
        {
            lock (_settings)
                foreach (var (id, file) in _files) _settings[id].Write(file);
        }
    }

    public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2, WhenNeededIgnoreDockingBars = 6, WhenNeededOrOptionsDialog = 10, WhenNeededOrTabbedDockBar = 18 }
    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }
}
