using Rhino;
using Rhino.Commands;

namespace BrabeVik
{
    /// <summary>
    /// Base command for brabeVik - shows the toolbar.
    /// </summary>
    public class brabeVik : Command
    {
        public override string EnglishName => "brabeVik";

        /// <summary>
        /// Running the command only opens the toolbar and always reports success.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Show toolbar
            BrabeVikPlugIn.ShowToolbarInternal();
            return Result.Success;
        }
    }
}
