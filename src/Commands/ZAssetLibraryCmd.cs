/*
 * Registers the zAssetLibrary command, which opens the asset library dialog through ShowSingleton
 * and always returns Success.
 */
using Rhino;
using Rhino.Commands;

namespace BrabeVik.Commands
{
    public class ZAssetLibraryCmd : Command
    {
        public override string EnglishName => "zAssetLibrary";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ZAssetLibraryDialog.ShowSingleton();
            return Result.Success;
        }
    }
}
