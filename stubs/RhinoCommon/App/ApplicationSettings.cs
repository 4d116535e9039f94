// Stand-in for RhinoCommon: Rhino.ApplicationSettings (the model-aid settings the code reads and sets).
namespace Rhino.ApplicationSettings
{
    public static class ModelAidSettings
    {
        /// <summary>Object snap on/off. The host's point prompts take typed coordinates, so it changes nothing else.</summary>
        public static bool Osnap { get; set; } = true;
    }
}
