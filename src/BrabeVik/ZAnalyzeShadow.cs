/*
 * Rhino command that opens a single non-modal shadow study window. Running it again while that
 * window is open brings the window to the front and returns Cancel. The static reference is
 * cleared when the window closes, which allows a new window to open.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace BrabeVik;

#region Command

public class zAnalyzeShadow : Command
{
    private static ShadowStudyDialog? _activeDialog;

    public override string EnglishName => "zAnalyzeShadow";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (_activeDialog != null)
        {
            _activeDialog.BringToFront();
            return Result.Cancel;
        }

        _activeDialog = new ShadowStudyDialog(doc);
        _activeDialog.Closed += (_, _) => _activeDialog = null;

        _activeDialog.Owner = RhinoEtoApp.MainWindow;
        ZWindowMemory.Attach(_activeDialog, "zAnalyzeShadow");

        _activeDialog.Show(doc);
        return Result.Success;
    }
}

#endregion
