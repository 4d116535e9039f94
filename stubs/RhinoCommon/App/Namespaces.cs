// Stand-in for RhinoCommon: namespaces the code imports without using a type from them (each holds one of Rhino's classes, empty).
namespace Rhino.UI.Controls { public class CollapsibleSectionHolder { } }
namespace Rhino.UI.Forms { public class CommandDialog { } }
namespace Rhino.UI.Gumball { public class GumballDisplayConduit { } }
namespace Rhino.DocObjects.Custom { public class UserData { } }
