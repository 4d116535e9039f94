/*
 * Opens the theme settings dialog, passing it no document, and returns Cancel unless the dialog is
 * confirmed.
 */
using Rhino;
using Rhino.Commands;

namespace BrabeVik.Commands
{
    public class zThemeSettings : Command
    {
        public override string EnglishName => "zThemeSettings";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var dlg = new ZThemeSettingsDialog();
            if (!dlg.ShowCentered())
                return Result.Cancel;
            return Result.Success;
        }
    }
}
