using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using Rhino;
using Rhino.UI;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Runtime;
using Rhino.UI.Gumball;

namespace BrabeVik
{
    // Terrain analysis state — module-level so the sidebar, grid, and analysis all share it.
    // Persists across dialog open/close cycles within a Rhino session (static, last-wins).
    static class ZTerrainTargetMemory
    {
        /// <summary>
        /// Compared with doc.RuntimeSerialNumber; memory recorded for another document is ignored.
        /// </summary>
        public static uint DocSerial;          // doc the memory is valid for
        // (set name, source object IDs, editable) — non-editable sets are analysis-scoped.
        public static List<(string Name, List<Guid> Ids, bool Editable)> Sets =
            new List<(string, List<Guid>, bool)>();
    }

    public class zAnalyzeTerrain : Rhino.Commands.Command
    {
        public override string EnglishName => "zAnalyzeTerrain";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // If the dialog is already open, it is brought forward and the run succeeds without a
            // new pick.
            if (ZDialog.BringToFrontIfOpen("zAnalyzeTerrain")) return Result.Success;
            // Terrain objects are remembered across runs: when none of the remembered objects
            // are still alive a pick is required, otherwise Enter reuses them.
            var missing = ZTerrainTargetMemory.DocSerial == doc.RuntimeSerialNumber
                ? ZTerrainTargetMemory.Sets.Sum(s => s.Ids.Count(id => doc.Objects.FindId(id) != null))
                : 0;
            // The count covers remembered ids still present in this document, and is zero when the
            // memory belongs to another document. It drives both the prompt and whether a pick is
            // required.
            var get = new GetObject();
            get.SetCommandPrompt(missing > 0
                ? $"Select ground surfaces / meshes to analyze, or press Enter to reuse the last {missing} object{(missing == 1 ? "" : "s")}"
                : "Select ground surfaces / meshes to analyze - Enter when done");
            get.GeometryFilter = ZTerrainDialog.TargetFilter;
            // Group select, every picking mechanism, and post-selection — the same cluster the
            // panel pickers use.
            get.GroupSelect = true;
            get.EnablePreSelect(true, true);
            get.EnablePostSelect(true);
            // A minimum of 0 lets Enter finish with no pick when remembered objects exist.
            var pick = get.GetMultiple(missing <= 0 ? 1 : 0, 0);
            if (pick == GetResult.Cancel) return Result.Cancel;

            // Null ids tell the dialog to reuse the remembered sets.
            var ids = pick == GetResult.Object
                ? get.Objects().Select(o => o.ObjectId).ToList()
                : null;
            // Enter with nothing to reuse ends the command.
            if (ids == null && missing <= 0) return Result.Cancel;

            // One analysis over all selected objects.
            var dlg = new ZTerrainDialog(doc, ids);
            // Registered under the command name so BringToFrontIfOpen finds it on the next run.
            ZDialog.RegisterSingleton("zAnalyzeTerrain", dlg);
            dlg.ShowCentered();
            return Result.Success;
        }
    }
}
