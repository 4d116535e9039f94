// Stand-in for RhinoCommon: Rhino.Commands (Command and its BeginCommand/EndCommand events, CommandEventArgs).
using Rhino.PlugIns;

namespace Rhino.Commands
{
    public abstract partial class Command
    {
        /// <summary>Raised by the host before a command runs.</summary>
        public static event EventHandler<CommandEventArgs> BeginCommand;
        /// <summary>Raised by the host after every command run, with its result.</summary>
        public static event EventHandler<CommandEventArgs> EndCommand;

        protected Command() { }

        public PlugIn PlugIn { get; internal set; }

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);

        internal static void RaiseBegin(Command cmd, RhinoDoc doc) =>
            BeginCommand?.Invoke(cmd, new CommandEventArgs(cmd, doc, Result.Nothing));

        internal static void RaiseEnd(Command cmd, RhinoDoc doc, Result result) =>
            EndCommand?.Invoke(cmd, new CommandEventArgs(cmd, doc, result));
    }

    public partial class CommandEventArgs
    {
        internal CommandEventArgs(Command cmd, RhinoDoc doc, Result result)
        {
            CommandEnglishName = cmd.EnglishName;
            Document = doc;
            CommandResult = result;
        }

        public string CommandEnglishName { get; }
        public RhinoDoc Document { get; }
        public Result CommandResult { get; }
    }
}
