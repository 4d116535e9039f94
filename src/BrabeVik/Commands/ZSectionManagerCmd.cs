using Rhino;
using Rhino.Commands;

namespace BrabeVik.Commands
{
    // Command-line access to the Section Manager, which also opens
    // automatically with zSection; this command reopens it after it is closed.
    public class ZSectionManagerCmd : Command
    {
        public override string EnglishName => "zSectionManager";

        /// <summary>
        /// Takes no input, so it returns Success once the form call returns.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ZSectionManagerForm.ShowSingleton(doc);
            return Result.Success;
        }
    }
}
