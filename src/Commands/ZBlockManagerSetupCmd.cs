/*
 * Registers zBlockManagerSetup, which runs ZBlockScanGuide against Rhino's main window and the
 * document, then opens the block manager dialog, and returns Success whatever the guide does.
 */
using Rhino;
using Rhino.Commands;

namespace BrabeVik.Commands
{
    public class ZBlockManagerSetupCmd : Command
    {
        public override string EnglishName => "zBlockManagerSetup";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ZBlockScanGuide.Run(Rhino.UI.RhinoEtoApp.MainWindow, doc);
            ZBlockManagerDialog.ShowSingleton(doc);
            return Result.Success;
        }
    }
}
