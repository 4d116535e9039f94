using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace BrabeVik.Commands;

// zLevelTag — open the Level Tag palette (singleton window).
public class ZLevelTagCmd : Command
{
    public override string EnglishName => "zLevelTag";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Returns Success whatever the palette does; nothing from the window is reported back as
        // the command result.
        ZLevelTagForm.ShowSingleton(doc);
        return Result.Success;
    }
}

// zLevelTagClear — clear the level tags from the active model without opening the palette.
public class ZLevelTagClearCmd : Command
{
    public override string EnglishName => "zLevelTagClear";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Same here: the clear's outcome never reaches Rhino as a command result.
        ZLevelTagForm.ClearAllTagsFromCommand(doc);
        return Result.Success;
    }
}
