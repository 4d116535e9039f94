/*
 * Registers the zInspector command, which hands the active document to
 * ZInspectorForm.ShowSingleton and always reports success.
 */
using Rhino;
using Rhino.Commands;

namespace BrabeVik.Commands
{
    public class ZInspectorCmd : Command
    {
        public override string EnglishName => "zInspector";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ZInspectorForm.ShowSingleton(doc);
            return Result.Success;
        }
    }
}
