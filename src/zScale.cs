/*
 * Runs the zScale command with at most one ScaleDialog open at a time. A repeat run brings the
 * open dialog forward. Otherwise it gets one or more objects, builds units from them and shows the
 * dialog modeless, owned by the main window.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino.UI;

namespace BrabeVik
{
  public class zScale : Command
  {
    /// <summary>
    /// Single-instance guard, cleared by the dialog's Closed handler.
    /// </summary>
    static ScaleDialog _active;

    public override string EnglishName => "zScale";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      if (_active != null) { _active.BringToFront(); return Result.Success; }

      var gs = new GetObject();
      gs.SetCommandPrompt("Select objects for Batch scaling");
      gs.GroupSelect = true;
      gs.EnablePreSelect(true, true);
      gs.EnablePostSelect(true);
      // At least one object is required, with no upper limit.
      gs.GetMultiple(1, 0);

      if (gs.CommandResult() != Result.Success) return gs.CommandResult();

      _active = new ScaleDialog(ZObjectSelector.Build(gs.Objects(), doc), doc);
      // Clearing the reference lets the next run open a new dialog.
      _active.Closed += (_, _) => _active = null;
      _active.Owner = RhinoEtoApp.MainWindow;
      ZWindowMemory.Attach(_active, "zScale");
      _active.Show(doc);
      return Result.Success;
    }
  }
}
