// Stand-in for RhinoCommon: Rhino.Display draw event arguments (DrawEventArgs and its subclasses, ViewEventArgs).
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public partial class DrawEventArgs
    {
        internal DrawEventArgs(DisplayPipeline pipeline, RhinoViewport viewport, RhinoDoc doc)
        {
            Display = pipeline; Viewport = viewport; RhinoDoc = doc;
        }
        public DisplayPipeline Display { get; }
        public RhinoViewport Viewport { get; }
        public RhinoDoc RhinoDoc { get; }
    }

    public partial class CalculateBoundingBoxEventArgs
    {
        BoundingBox _box = BoundingBox.Empty;
        internal CalculateBoundingBoxEventArgs(DisplayPipeline pipeline, RhinoViewport viewport, RhinoDoc doc) : base(pipeline, viewport, doc) { }
        public BoundingBox BoundingBox => _box;
        public void IncludeBoundingBox(BoundingBox box) { if (box.IsValid) _box = _box.IsValid ? BoundingBox.Union(_box, box) : box; }
    }

    public partial class DrawObjectEventArgs
    {
        internal DrawObjectEventArgs(DisplayPipeline pipeline, RhinoViewport viewport, RhinoDoc doc, RhinoObject obj) : base(pipeline, viewport, doc) { RhinoObject = obj; }
        public RhinoObject RhinoObject { get; }
        /// <summary>Set false by a conduit that draws the object itself.</summary>
        public bool DrawObject { get; set; } = true;
    }

    public partial class CullObjectEventArgs
    {
        internal CullObjectEventArgs(DisplayPipeline pipeline, RhinoViewport viewport, RhinoDoc doc, RhinoObject obj) : base(pipeline, viewport, doc) { RhinoObject = obj; }
        public RhinoObject RhinoObject { get; }
        public bool CullObject { get; set; }
    }

    public partial class ViewEventArgs
    {
        public ViewEventArgs(RhinoView view) { View = view; }
        public RhinoView View { get; }
    }
}
