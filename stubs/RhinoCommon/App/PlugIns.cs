// Stand-in for RhinoCommon: Rhino.PlugIns.PlugIn (settings, load), PlugInLoadTime and LoadReturnCode.
namespace Rhino.PlugIns
{
    public abstract class PlugIn
    {
        // The settings live in memory for the run, one set per plug-in id, so a plug-in loaded again keeps them.
        static readonly Dictionary<Guid, PersistentSettings> _settings = new Dictionary<Guid, PersistentSettings>();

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
        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
    }

    public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2, WhenNeededIgnoreDockingBars = 6, WhenNeededOrOptionsDialog = 10, WhenNeededOrTabbedDockBar = 18 }
    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }
}
