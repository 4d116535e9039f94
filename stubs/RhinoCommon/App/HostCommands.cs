// Stand-in for Rhino's own commands that the host offers (Line, Polyline, Rectangle, Circle, Box, PlaneSrf, Objects, Object, Viewport, selection, Exit).
using Rhino.Commands;

namespace Rhino.Runtime
{
    public static partial class HostCommandLine
    {
        static void RegisterHostCommands()
        {
            foreach (var c in new Command[] { new ExitCommand() })
                _commands[c.EnglishName] = c;
        }

        sealed class ExitCommand : Command
        {
            public override string EnglishName => "Exit";
            protected override Result RunCommand(RhinoDoc doc, RunMode mode) { HostCommandLine.Exit(); return Result.Success; }
        }
    }
}
