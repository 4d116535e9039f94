/*
 * Shows ZRevitMappingDialog centred and maps its boolean result to Success or Cancel, without
 * reading or changing the document here.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrabeVik.Commands
{
    /// <summary>
    /// Opens the Revit type-mapping dialog.
    /// </summary>
    public class zRevitMapping : Command
    {
        public override string EnglishName => "zRevitMapping";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!new ZRevitMappingDialog().ShowCentered())
                return Result.Cancel;
            return Result.Success;
        }
    }
}
