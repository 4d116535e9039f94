/*
 * Registers a command that flips ZInspectorMonitor between running and stopped based on its Active
 * flag, echoing the new HUD state to the command line.
 */
using Rhino;
using Rhino.Commands;

namespace BrabeVik.Commands
{
    public class ZInspectorToggleCmd : Command
    {
        public override string EnglishName => "zInspectorToggle";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Active is read once, so each run performs exactly one transition: Stop when on,
            // Start when off.
            if (ZInspectorMonitor.Active)
            {
                ZInspectorMonitor.Stop();
                RhinoApp.WriteLine("zInspectorToggle: Inspector HUD off.");
            }
            else
            {
                ZInspectorMonitor.Start();
                RhinoApp.WriteLine("zInspectorToggle: Inspector HUD on.");
            }
            return Result.Success;
        }
    }
}
