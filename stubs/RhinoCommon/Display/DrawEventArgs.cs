// Stand-in for RhinoCommon: Rhino.Display draw event arguments (DrawEventArgs and its subclasses, ViewEventArgs).
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(DisplayPipeline pipeline, RhinoViewport viewport, RhinoDoc doc)
        {
            Display = pipeline; Viewport = viewport; RhinoDoc = doc;
        }
        public DisplayPipeline Display { get; }
        public RhinoViewport Viewport { get; }
        public RhinoDoc RhinoDoc { get; }
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        BoundingBox _box = BoundingBox.Empty;
        internal CalculateBoundingBoxEventArgs(DisplayPipeline pipeline, RhinoViewport viewport, RhinoDoc doc) : base(pipeline, viewport, doc) { }
        public BoundingBox BoundingBox => _box;
        public void IncludeBoundingBox(BoundingBox box) { if (box.IsValid) _box = _box.IsValid ? BoundingBox.Union(_box, box) : box; }
    }

    public class DrawObjectEventArgs : DrawEventArgs
    {
        internal DrawObjectEventArgs(DisplayPipeline pipeline, RhinoViewport viewport, RhinoDoc doc, RhinoObject obj) : base(pipeline, viewport, doc) { RhinoObject = obj; }
        public RhinoObject RhinoObject { get; }
        /// <summary>Set false by a conduit that draws the object itself.</summary>
        public bool DrawObject { get; set; } = true;
    }

    public class CullObjectEventArgs : DrawEventArgs
    {
        internal CullObjectEventArgs(DisplayPipeline pipeline, RhinoViewport viewport, RhinoDoc doc, RhinoObject obj) : base(pipeline, viewport, doc) { RhinoObject = obj; }
        public RhinoObject RhinoObject { get; }
        public bool CullObject { get; set; }
    }

    public class ViewEventArgs : EventArgs
    {
        public ViewEventArgs(RhinoView view) { View = view; }
        public RhinoView View { get; }
    }
}
