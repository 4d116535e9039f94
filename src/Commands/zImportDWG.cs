/*
 * Reorganizes the document's linked DWG underlay with ZRevitImportEngine's default map. Missing
 * template layers only produce a warning. The work is wrapped in one undo record, and the engine's
 * full report is printed.
 */
using Rhino;
using Rhino.Commands;

namespace BrabeVik.Commands
{
    /// <summary>
    /// Organize the active (already-linked) Revit/Navis DWG underlay into the ZE template.
    /// </summary>
    public class zImportDWG : Command
    {
        public override string EnglishName => "zImportDWG";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var missing = ZRevitImportEngine.FindMissingTemplateLayers(doc);
            // Missing layers don't stop the run; organizing continues after the warning.
            if (missing.Count > 0)
                RhinoApp.WriteLine("zImportDWG: this document does not look like the ZE template — missing standard layers: " +
                                   string.Join(", ", missing));

            var map = ZRevitImportEngine.DefaultMap();
            // One undo record lets the whole reorganization be undone in one step; the finally
            // closes it even if Organize throws.
            var undoId = doc.BeginUndoRecord("zImportDWG");
            ZRevitImportEngine.Result res;
            try
            {
                res = ZRevitImportEngine.Organize(doc, map, true, null, null);
            }
            finally
            {
                doc.EndUndoRecord(undoId);
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine(res.FullReport());
            return Result.Success;
        }
    }
}
