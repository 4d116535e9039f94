/*
 * Command that opens a single modeless ModelScalerDialog for objects picked or preselected by the
 * user. While a dialog is open, running it again brings that dialog forward and returns Cancel.
 */
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Command = Rhino.Commands.Command;

namespace BrabeVik
{
    public class zModelScaler : Command
    {
        public override string EnglishName => "zModelScaler";

        /// <summary>
        /// Cleared by the dialog's Closed event, which allows a new one to open.
        /// </summary>
        private static ModelScalerDialog? _active;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (_active != null)
            {
                _active.BringToFront();
                return Result.Cancel;
            }

            var gs = new GetObject();
            gs.SetCommandPrompt("Select objects to scale for physical model (Enter for none)");
            gs.GroupSelect = true;
            gs.EnablePreSelect(true, true);
            gs.EnablePostSelect(true);
            // Pressing Enter with nothing selected yields Nothing, which still opens the dialog,
            // with an empty list.
            gs.AcceptNothing(true);
            // 0, 0 means any number of objects may be picked.
            gs.GetMultiple(0, 0);
            var gsResult = gs.CommandResult();
            if (gsResult != Result.Success && gsResult != Result.Nothing)
                return gsResult;

            var units = gs.ObjectCount > 0 ? ZObjectSelector.Build(gs.Objects(), doc) : [];
            _active = new ModelScalerDialog(units, doc);
            _active.Closed += (_, _) => _active = null;
            _active.Owner = RhinoEtoApp.MainWindow;
            ZWindowMemory.Attach(_active, "zModelScaler");
            _active.Show(doc);
            return Result.Success;
        }
    }
}
