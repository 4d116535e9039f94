// Stand-in for RhinoCommon: Rhino.PlugIns.PlugIn (settings, load).
namespace Rhino.PlugIns
{
    public abstract partial class PlugIn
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

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
    }
}
