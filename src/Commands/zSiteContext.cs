/*
 * Command that opens the site-context dialog as a single modeless window owned by Rhino's main
 * window, with its placement remembered. A second run while the dialog is open only brings the
 * existing window forward and returns Cancel.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Eto.Drawing;
using Eto.Forms;

namespace BrabeVik
{
    public class zSiteContext : Rhino.Commands.Command
    {
        public override string EnglishName => "zSiteContext";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (ZDialog.BringToFrontIfOpen("zSiteContext"))
                return Result.Cancel;

            var dialog = new ZSiteContextDialog(doc);
            dialog.Owner = RhinoEtoApp.MainWindow;
            ZWindowMemory.Attach(dialog, "zSiteContext");
            ZDialog.RegisterSingleton("zSiteContext", dialog);
            dialog.Show();
            return Result.Success;
        }
    }
}
