// Placeholder until the display owner's ViewTable and NamedViewTable are merged (then this file is deleted).
namespace Rhino.DocObjects.Tables { public partial class ViewTable { internal ViewTable(RhinoDoc doc) { } } public partial class NamedViewTable { internal NamedViewTable(RhinoDoc doc) { } } }
