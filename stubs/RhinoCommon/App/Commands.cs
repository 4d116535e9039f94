// Stand-in for RhinoCommon: Rhino.Commands (Command and its BeginCommand/EndCommand events, Result, RunMode, CommandEventArgs).
using Rhino.PlugIns;

namespace Rhino.Commands
{
    public abstract class Command
    {
        /// <summary>Raised by the host before a command runs.</summary>
        public static event EventHandler<CommandEventArgs> BeginCommand;
        /// <summary>Raised by the host after every command run, with its result.</summary>
        public static event EventHandler<CommandEventArgs> EndCommand;

        protected Command() { }

        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        public PlugIn PlugIn { get; internal set; }

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);

        internal static void RaiseBegin(Command cmd, RhinoDoc doc) =>
            BeginCommand?.Invoke(cmd, new CommandEventArgs(cmd, doc, Result.Nothing));

        internal static void RaiseEnd(Command cmd, RhinoDoc doc, Result result) =>
            EndCommand?.Invoke(cmd, new CommandEventArgs(cmd, doc, result));
    }

    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4, CancelModalDialog = 5, ExitRhino = 0x0FFFFFFF }
    public enum RunMode { Interactive = 0, Scripted = 1 }

    public class CommandEventArgs : EventArgs
    {
        /// <summary>
        /// Only the English name, document and result are carried, while Rhino's CommandEventArgs
        /// also gives the command's id and plug-in name.
        /// </summary>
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
