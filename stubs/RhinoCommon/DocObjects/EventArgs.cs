// Stand-in for RhinoCommon: the Rhino.DocObjects event-args classes raised by the document tables.
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject obj) { TheObject = obj; }
        public RhinoObject TheObject { get; }
        public Guid ObjectId => TheObject?.Id ?? Guid.Empty;
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoDoc doc, Guid id, RhinoObject oldObject, RhinoObject newObject)
        { Document = doc; ObjectId = id; OldRhinoObject = oldObject; NewRhinoObject = newObject; }
        public RhinoDoc Document { get; }
        public Guid ObjectId { get; }
        public RhinoObject OldRhinoObject { get; }
        public RhinoObject NewRhinoObject { get; }
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs(RhinoDoc doc, bool selected, RhinoObject[] objects)
        { Document = doc; Selected = selected; RhinoObjects = objects; }
        public RhinoDoc Document { get; }
        public bool Selected { get; }
        public RhinoObject[] RhinoObjects { get; }
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        internal RhinoDeselectAllObjectsEventArgs(RhinoDoc doc, int count) { Document = doc; ObjectCount = count; }
        public RhinoDoc Document { get; }
        public int ObjectCount { get; }
    }

    public class RhinoTransformObjectsEventArgs : EventArgs
    {
        internal RhinoTransformObjectsEventArgs(RhinoDoc doc, Transform xform, RhinoObject[] objects, bool willBeCopied)
        { Document = doc; Transform = xform; Objects = objects; ObjectsWillBeCopied = willBeCopied; }
        public RhinoDoc Document { get; }
        public Transform Transform { get; }
        public RhinoObject[] Objects { get; }
        public bool ObjectsWillBeCopied { get; }
        /// <summary>Grips are never edited here: no grip owners.</summary>
        public RhinoObject[] GripOwners => Array.Empty<RhinoObject>();
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoDoc doc, RhinoObject obj, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
        { Document = doc; RhinoObject = obj; OldAttributes = oldAttributes; NewAttributes = newAttributes; }
        public RhinoDoc Document { get; }
        public RhinoObject RhinoObject { get; }
        public ObjectAttributes OldAttributes { get; }
        public ObjectAttributes NewAttributes { get; }
    }
}
