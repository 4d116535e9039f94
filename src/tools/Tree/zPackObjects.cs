/*
 * Lets the user select objects and pick a rectangle, then opens a non-modal packing dialog for
 * them; a static field keeps at most one such dialog open.
 */
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace BrabeVik;

public class zPackObjects : Rhino.Commands.Command
{
  static PackDialog _active;   // single-instance guard

  public override string EnglishName => "zPackObjects";

  protected override Result RunCommand(RhinoDoc doc, RunMode mode)
  {
    // double-run: just bring the running dialog forward
    if (_active != null)
    {
      _active.BringToFront();
      return Result.Cancel;
    }

    var go = new GetObject();
    go.SetCommandPrompt("Select objects to pack");
    go.GroupSelect = true;
    go.EnablePreSelect(true, true);
    go.EnablePostSelect(true);
    // Requires at least one object with no upper limit; preselected objects are accepted.
    go.GetMultiple(1, 0);
    if (go.CommandResult() != Result.Success) return go.CommandResult();

    var dataList = ZObjectSelector.Build(go.Objects(), doc);

    var corners = PackDialog.PickRectangleCorners();
    if (corners == null) return Result.Cancel;

    _active = new PackDialog(dataList, doc, corners);
    // Clearing the guard on close lets the next run open a fresh dialog.
    _active.Closed += (_, _) => _active = null;
    _active.Owner = Rhino.UI.RhinoEtoApp.MainWindow;
    ZWindowMemory.Attach(_active, EnglishName);
    _active.Show(doc);
    return Result.Success;
  }
}
