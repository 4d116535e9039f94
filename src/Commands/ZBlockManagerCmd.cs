/*
 * Registers the zBlockManager command, which passes the active document to
 * ZBlockManagerDialog.ShowSingleton and then returns Success.
 */
using Rhino;
using Rhino.Commands;

namespace BrabeVik.Commands
{
    public class ZBlockManagerCmd : Command
    {
        public override string EnglishName => "zBlockManager";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ZBlockManagerDialog.ShowSingleton(doc);
            return Result.Success;
        }
    }
}
