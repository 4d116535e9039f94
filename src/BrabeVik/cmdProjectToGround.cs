/*
 * Command that asks for the objects to move and then for optional ground surfaces, and opens one
 * non-modal ProjectToGroundDialog with them. A static reference keeps only one window open; a
 * second run brings the existing window to the front. The reference is cleared when the window
 * closes.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace BrabeVik;

// ─────────────────────────────────────────────────────────────────────────────
// zProjectToGround
// 指令流程：
//   1. 選取要移動的物件
//   2. 選取地表（Mesh 或 Brep），Enter 則使用世界 Z=0
//   3. 開啟 Window（非模態）
// ─────────────────────────────────────────────────────────────────────────────

public class zProjectToGround : Command
{
    /// <summary>
    /// Static, so the check holds across runs; the Closed handler below sets it back to null.
    /// </summary>
    private static ProjectToGroundDialog? _activeDialog;
    public override string EnglishName => "zProjectToGround";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // 非模態視窗：第二次呼叫時把現有視窗拉到最前，不重開新的
        if (_activeDialog != null)
        {
            // Returns Cancel so a second run does nothing beyond showing the open window.
            _activeDialog.BringToFront();
            return Result.Cancel;
        }

        // ── 1. 選取物件 ──
        var goObjects = new GetObject();
        goObjects.SetCommandPrompt("Select objects to project onto ground");
        goObjects.GroupSelect = true;
        goObjects.GeometryFilter =
            ObjectType.AnyObject;
        goObjects.EnablePreSelect(true, true);
        // At least one object with no upper limit; objects selected before the command also count.
        goObjects.GetMultiple(1, 0);

        if (goObjects.CommandResult() != Result.Success)
            return goObjects.CommandResult();

        var objectIds = goObjects.Objects()
            .Select(o => o.ObjectId).ToList();

        // Clears the first selection so it does not carry into the ground pick.
        doc.Objects.UnselectAll();
        doc.Views.Redraw();

        // ── 2. 選取地表 ──
        var goGround = new GetObject();
        goGround.SetCommandPrompt("Select ground surfaces (mesh or NURBS) - Enter for world Z=0");
        goGround.GeometryFilter = ObjectType.Mesh | ObjectType.Brep | ObjectType.Extrusion;
        // Pressing Enter gives Result.Nothing, which passes the check below and leaves the
        // geometry list empty, the world Z=0 case in the prompt.
        goGround.AcceptNothing(true);
        goGround.GetMultiple(0, 0);

        var r = goGround.CommandResult();
        if (r != Result.Success && r != Result.Nothing)
            return r;

        // Null geometries are dropped, so the dialog only receives real ground shapes.
        var geometries = goGround.ObjectCount > 0
            ? goGround.Objects().Select(o => o.Geometry()).Where(g => g is not null).ToList()!
            : new List<GeometryBase>();

        // ── 3. 開啟 Window ──
        _activeDialog = new ProjectToGroundDialog(objectIds, geometries, doc);

        // 視窗關閉時清除 reference
        _activeDialog.Closed += (_, _) => _activeDialog = null;
        _activeDialog.Owner = RhinoEtoApp.MainWindow;
        ZWindowMemory.Attach(_activeDialog, nameof(zProjectToGround));
        _activeDialog.Show(doc);

        return Result.Success;
    }
}
